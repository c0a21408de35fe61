using System.Collections.Generic;

namespace AutocadPlugin.Export.Vedomost
{
    /// <summary>
    /// The Cat1..Cat7 fields count shields per category as computed by TotalsCalculator's own
    /// Category rule.
    /// </summary>
    public sealed class TotalsData
    {
        public int TotalShields, TotalPosts, TotalFoundations, TotalCompositeApps;
        public int Cat1, Cat2, Cat3, Cat4, Cat5, Cat6, Cat7;
        public int ExtraShields, ExtraPosts;
        // Per-type сводки ("Тип стоек" / "Тип фундаментов").
        public Dictionary<string, int> PostsByType = new Dictionary<string, int>();
        public Dictionary<string, int> FoundationsByType = new Dictionary<string, int>();
    }

    public static class TotalsCalculator
    {
        // Counters exclude rows flagged "Без расписания" (WithoutSchedule).
        //
        // Composite (АПП) sign blocks are counted separately and are NOT counted as
        // shields or category members.
        public static TotalsData ComputeTotals(List<SignRowDto> allRows)
        {
            var totals = new TotalsData();
            if (allRows is null || allRows.Count == 0) return totals;

            for (int i = 0; i < allRows.Count; i++)
            {
                SignRowDto r = allRows[i];
                if (r is null || r.WithoutSchedule) continue;

                // Each component of a combined sign group is counted like a standalone sign;
                // a composite АПП sign block is counted once as a composite element.
                if (r.IsCompositeApp) { totals.TotalCompositeApps++; continue; }
                // Each row is one shield, so the "else if" branch never runs. ExtraShields counts
                // the slave rows.
                int nShields = 1;
                totals.TotalShields += nShields;
                // extra shields of a combined sign group must not be counted again
                if (!r.IsMaster) totals.ExtraShields += nShields;
                else if (nShields > 1) totals.ExtraShields += nShields - 1;

                // per-post totals
                if (r.IsMaster)
                {
                    int cntPosts = r.PostCount;
                    // A master with 3 posts adds 3 to TotalPosts and 2 to ExtraPosts.
                    if (cntPosts > 1) totals.ExtraPosts += cntPosts - 1;

                    if (cntPosts > 0)
                    {
                        totals.TotalPosts += cntPosts;
                        // the per-type summary is keyed by total post count, not by group count
                        Add(totals.PostsByType, r.PostType, cntPosts);
                    }

                    // per-foundation totals
                    if (cntPosts > 0 && !string.IsNullOrWhiteSpace(r.FoundationType))
                    {
                        totals.TotalFoundations++;
                        Add(totals.FoundationsByType, r.FoundationType, 1);
                    }
                }

                // per-category
                switch (Category(r.Code))
                {
                    case 1: totals.Cat1 += nShields; break;
                    case 2: totals.Cat2 += nShields; break;
                    case 3: totals.Cat3 += nShields; break;
                    case 4: totals.Cat4 += nShields; break;
                    case 5: totals.Cat5 += nShields; break;
                    case 6: totals.Cat6 += nShields; break;
                    case 7: totals.Cat7 += nShields; break;
                }
            }

            return totals;
        }

        private static void Add(Dictionary<string, int> dict, string key, int count)
        {
            // Blank keys and non-positive counts are ignored; keys are trimmed, so " Т1" and "Т1"
            // merge.
            if (dict is null || count <= 0) return;
            string k = (key ?? "").Trim();
            if (k.Length == 0) return;
            dict.TryGetValue(k, out int cur);
            dict[k] = cur + count;
        }

        private static int Category(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return 0;
            for (int i = 0; i < code.Length; i++)
            {
                char ch = code[i];
                // The first character after leading spaces decides, as in CategoryMapping.
                if (char.IsWhiteSpace(ch)) continue;
                return ch >= '1' && ch <= '7' ? ch - '0' : 0;
            }
            return 0;
        }
    }
}
