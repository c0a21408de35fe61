using System;

namespace AutocadPlugin.Export.Vedomost
{
    /// <summary>
    /// Category is the first character of the trimmed code when it is 1..7; АПП maps to 5; anything
    /// else, null or blank gives 0. Example: " 5.19.1" gives 5.
    /// </summary>
    public static class CategoryMapping
    {
        public static int GetCategory(string code)
        {
            if (string.IsNullOrEmpty(code)) return 0;
            var s = code.Trim();
            if (s.Length == 0) return 0;

            // АПП (aggregated constructive element) is always its own 5th category.
            if (string.Equals(s, "АПП", StringComparison.OrdinalIgnoreCase))
                return 5;

            char c = s[0];
            if (c >= '1' && c <= '7') return c - '0';
            return 0;
        }

        // Returns 1-based column index for the given category (1..7) and side.
        public static int GetCategoryColumn(int category, SignSide side)
        {
            if (category < 1 || category > 7) return 0;
            // Each category takes two adjacent columns starting at column 5: category 1 uses 5/6,
            // category 3 uses 9/10. Any side other than Left takes the right-hand column.
            int baseCol = 5 + (category - 1) * 2;
            if (side != SignSide.Left) return baseCol + 1;
            return baseCol;
        }
    }
}
