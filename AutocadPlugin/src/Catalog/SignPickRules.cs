using System;
using System.Collections.Generic;
using System.IO;

namespace AutocadPlugin.Catalog
{
    /// <summary>
    /// Таблица 1.3 (классификатор знаков) — знаки, для которых при размещении ВСЕГДА нужно выбирать
    /// вариант из окна, а не вставлять первый по списку автоматически.
    /// </summary>
    public static class SignPickRules
    {
        /// <summary>
        /// Matching ignores case; any code not listed here gets the first variant inserted without
        /// a dialog.
        /// </summary>
        private static readonly HashSet<string> AlwaysPick = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "3.24",
            "3.25",
            "4.7",
            "4.8",
            "7.13",
            "5.8.1", "5.8.3", "5.8.4",
        };

        /// <summary>true, если в Таблице 1.3 для этого кода отдельно сказано "выбрать вариант в диалоге".</summary>
        public static bool MustShowPickWindow(string code)
        {
            // Empty or blank input never opens the dialog.
            if (string.IsNullOrWhiteSpace(code))
                return false;

            string normalized = NormalizeCode(code);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            return AlwaysPick.Contains(normalized);
        }

        private static string NormalizeCode(string s)
        {
            // A non-breaking space becomes a plain space so that both the trim and the cut at the
            // first space catch it.
            s = (s ?? "").Replace('\u00A0', ' ').Trim();

            // "3.24 Описание знака" -> "3.24"
            int sp = s.IndexOf(' ');
            // Cut only when the space is past the first character; the leading space was already
            // trimmed, so "3.24 Описание" gives "3.24".
            if (sp > 0) s = s.Substring(0, sp);

            // ссылки вида ".../3.24.dwg"
            if (s.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                s = Path.GetFileNameWithoutExtension(s);

            return s.Trim();
        }
    }
}
