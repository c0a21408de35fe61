/*
 * Picks the shape-rule key for a sign code from a JSON rules object. It falls back to "circle"
 * when the rules are missing, the code is blank, or no rule accepts the code. Resolve trims the
 * code and walks a fixed, ordered list of keys, asking IsMatch about each node under "shapeRules".
 * The first node that accepts the code wins, so the list order sets priority. IsMatch checks
 * exclusions before inclusions, all case-insensitively.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AutocadPlugin.Views
{
    internal static class ShapeResolver
    {
        // Возвращает ключ shapeRules, который сработает для кода.
        public static string Resolve(string signCode, JObject rulesRoot)
        {
            if (rulesRoot == null)
                return "circle";

            var shapes = rulesRoot["shapeRules"] as JObject;
            if (shapes == null)
                return "circle";

            if (string.IsNullOrWhiteSpace(signCode))
                return "circle";

            // The code is trimmed so that " 2.1 " compares equal to an entry "2.1" in the exact
            // lists.
            signCode = signCode.Trim();

            // The order is the priority. For example, "triangle_iv" is tested before "triangle",
            // so a code accepted by both nodes resolves to "triangle_iv".
            foreach (var key in new[]
            {
                "triangle_iv", "triangle", "square_big", "square", "rhombus", "hexagon",
                "rectangle_v", "rectangle_h1", "rectangle_h2", "rectangle_h3", "rectangle_h5",
                "rectangle_h4", "rectangle_h6", "rectangle_h7", "rectangle_h8",
                "rectangle_v1", "rectangle_v2", "rectangle_v3", "rectangle_v4",
                "rectangle_v5", "rectangle_v6", "rectangle_v7", "rectangle_h_long",
                "sign_1_3_1", "sign_1_3_2", "sign_1_31_4_5", "circle_iv", "circle",
                "tab7_h", "tab7_h2", "tab7_sq"
            })
            {
                // A missing key, or a value that is not an object, gives null, and IsMatch treats
                // that as no match.
                var node = shapes[key] as JObject;
                if (IsMatch(signCode, node))
                    return key;
            }

            return "circle";
        }

        private static bool IsMatch(string signCode, JObject rules)
        {
            if (rules == null)
                return false;

            // Exclusions are checked first, so they override the exact and prefix lists. A missing
            // array is treated as empty.
            var excludeExact = rules["excludeExact"]?.Values<string>() ?? Enumerable.Empty<string>();
            if (excludeExact.Contains(signCode, StringComparer.OrdinalIgnoreCase))
                return false;

            var excludePrefix = rules["excludePrefix"]?.Values<string>() ?? Enumerable.Empty<string>();
            foreach (var p in excludePrefix)
            {
                // Blank prefixes are skipped because every string starts with an empty string, so
                // one blank entry would exclude every code.
                if (!string.IsNullOrWhiteSpace(p) &&
                    signCode.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Example: code "2.1" with exact ["2.1"] matches, but if excludePrefix held "2." it
            // would already have been rejected above.
            var exact = rules["exact"]?.Values<string>() ?? Enumerable.Empty<string>();
            if (exact.Contains(signCode, StringComparer.OrdinalIgnoreCase))
                return true;

            var prefix = rules["prefix"]?.Values<string>() ?? Enumerable.Empty<string>();
            foreach (var p in prefix)
            {
                if (!string.IsNullOrWhiteSpace(p) &&
                    signCode.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
