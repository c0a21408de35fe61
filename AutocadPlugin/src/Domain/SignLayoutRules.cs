/*
 * Holds the placement vocabulary and layout rules for a master sign and its slave elements.
 * Placement keys arrive as free text or as user-facing labels and are folded to one of five
 * constants, with anything unrecognized becoming Below. Plate codes are told apart from full signs
 * and sort piece by piece through TokenizeCode and CodeToken. Slaves are found by element id
 * ignoring case, and their order indices can be renumbered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutocadPlugin.Domain
{
    public static class SignLayoutPlacement
    {
        public const string Root = "ROOT";
        public const string Below = "BELOW";
        public const string Right = "RIGHT";
        public const string Reverse = "REVERSE";
        public const string GroupBelow = "GROUP_BELOW";

        /// <summary>
        /// Trims and upper-cases before matching, so " right " gives Right; null, empty or unknown
        /// text gives Below.
        /// </summary>
        public static string Normalize(string value)
        {
            var key = (value ?? "").Trim().ToUpperInvariant();
            if (key == Right) return Right;
            if (key == Reverse) return Reverse;
            if (key == GroupBelow) return GroupBelow;
            if (key == Root) return Root;
            return Below;
        }

        public static string ToDisplayName(string value)
        {
            switch (Normalize(value))
            {
                case Right: return "Правее";
                case Reverse: return "Обратная сторона";
                case GroupBelow: return "Ниже всех справа";
                case Root: return "Основной";
                default: return "Ниже";
            }
        }

        /// <summary>
        /// Labels match ignoring case and outer spaces, and unmatched text becomes Below, so
        /// ToDisplayName followed by this returns the normalized key.
        /// </summary>
        public static string FromDisplayName(string value)
        {
            var text = (value ?? "").Trim();
            if (text.Equals("Правее", StringComparison.OrdinalIgnoreCase)) return Right;
            if (text.Equals("Обратная сторона", StringComparison.OrdinalIgnoreCase)) return Reverse;
            if (text.Equals("Ниже всех справа", StringComparison.OrdinalIgnoreCase)) return GroupBelow;
            if (text.Equals("Основной", StringComparison.OrdinalIgnoreCase)) return Root;
            return Below;
        }
    }

    public static class SignLayoutRules
    {
        public const int MaxFullSignsSkm = 3;
        public const int MaxPlatesSkm = 3;

        /// <summary>
        /// Only the part before the first space counts: "7.4 extra" is a plate, while "70" and
        /// "17.1" are not, since the code must be exactly 7 or begin with "7.".
        /// </summary>
        public static bool IsPlateCode(string code)
        {
            var normalized = NormalizeCode(code);
            return normalized == "7" || normalized.StartsWith("7.", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsGroupPlate(SlaveSpec slave)
        {
            return slave != null && IsPlateCode(slave.Code) && SignLayoutPlacement.Normalize(slave.Placement) == SignLayoutPlacement.GroupBelow;
        }

        /// <summary>
        /// Accepts Latin and Cyrillic prefixes; the text is upper-cased first, so "rmp-2" also
        /// matches.
        /// </summary>
        public static bool IsRmPostType(string postType)
        {
            var pt = (postType ?? "").Trim().ToUpperInvariant();
            return pt.StartsWith("RMP", StringComparison.OrdinalIgnoreCase)
                || pt.StartsWith("RMG", StringComparison.OrdinalIgnoreCase)
                || pt.StartsWith("RMT", StringComparison.OrdinalIgnoreCase)
                || pt.StartsWith("РМП", StringComparison.OrdinalIgnoreCase)
                || pt.StartsWith("РМГ", StringComparison.OrdinalIgnoreCase)
                || pt.StartsWith("РМТ", StringComparison.OrdinalIgnoreCase);
        }

        public static void Normalize(SignData master)
        {
            SignHierarchyService.Normalize(master);
        }

        /// <summary>
        /// Renumbers non-null slaves from 2 upward in their current order, ties keeping list order:
        /// indices 5, 9, 3 become 3, 4, 2. The list is then sorted in place, with nulls keyed as 0
        /// and so placed first.
        /// </summary>
        public static void CompactOrders(List<SlaveSpec> slaves)
        {
            if (slaves == null) return;
            var next = 2;
            foreach (var slave in slaves.Where(x => x != null).OrderBy(x => x.OrderIndex))
                slave.OrderIndex = next++;
            slaves.Sort((a, b) => (a == null ? 0 : a.OrderIndex).CompareTo(b == null ? 0 : b.OrderIndex));
        }

        /// <summary>
        /// Null master, blank id, missing Slaves or no match all give null; otherwise the first
        /// case-insensitive match.
        /// </summary>
        public static SlaveSpec FindByElementId(SignData master, string elementId)
        {
            if (master == null || string.IsNullOrWhiteSpace(elementId)) return null;
            return (master.Slaves ?? new List<SlaveSpec>()).FirstOrDefault(x => x != null && string.Equals(x.ElementId ?? "", elementId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The master's own id is checked before the slaves, so it wins if a slave shares it; a
        /// miss gives an empty string.
        /// </summary>
        public static string GetElementCode(SignData master, string elementId)
        {
            if (master == null || string.IsNullOrWhiteSpace(elementId)) return "";
            if (string.Equals(master.LayoutElementId ?? "", elementId, StringComparison.OrdinalIgnoreCase)) return master.Code ?? "";
            var found = FindByElementId(master, elementId);
            return found == null ? "" : (found.Code ?? "");
        }

        /// <summary>
        /// Walks slaves in order and stops at the first one at or past beforeOrder, or at a null
        /// (nulls sort first, at index 0).
        /// Returns the id of the last full sign on the front, falling back to the master's id;
        /// plates and reverse-side elements are skipped.
        /// </summary>
        public static string GetLastFaceElementId(SignData master, int beforeOrder)
        {
            if (master == null) return "";
            var result = master.LayoutElementId;
            // Example: slaves 2 (sign A), 3 (plate 7.1), 4 (reverse B), 5 (sign C) with
            // beforeOrder 5 give A; any null slave ends the loop at once, returning the master's
            // id.
            foreach (var slave in (master.Slaves ?? new List<SlaveSpec>()).OrderBy(x => x == null ? 0 : x.OrderIndex))
            {
                if (slave == null || slave.OrderIndex >= beforeOrder) break;
                if (!IsPlateCode(slave.Code) && SignLayoutPlacement.Normalize(slave.Placement) != SignLayoutPlacement.Reverse)
                    result = slave.ElementId;
            }
            return result ?? "";
        }

        /// <summary>
        /// Compares piece by piece by number, then by suffix ignoring case, so "7.2" sorts before
        /// "7.10". Missing pieces count as (0, ""), so "7.1" and "7.1.0" tie on tokens and the
        /// final plain string comparison decides.
        /// </summary>
        public static int ComparePlateCodes(string left, string right)
        {
            var a = TokenizeCode(left);
            var b = TokenizeCode(right);
            var count = Math.Max(a.Count, b.Count);
            for (var i = 0; i < count; i++)
            {
                var ta = i < a.Count ? a[i] : CodeToken.Empty;
                var tb = i < b.Count ? b[i] : CodeToken.Empty;
                var cmp = ta.Number.CompareTo(tb.Number);
                if (cmp != 0) return cmp;
                cmp = string.Compare(ta.Suffix, tb.Suffix, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
            }
            return string.Compare(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static string NewElementId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// A trimmed group id " P12 " with order 3 gives "legacy-P12-3"; a blank group id falls
        /// back to a random id that differs on every call.
        /// </summary>
        public static string CreateLegacyElementId(string postGroupId, int order)
        {
            if (string.IsNullOrWhiteSpace(postGroupId)) return NewElementId();
            return "legacy-" + (postGroupId ?? "").Trim() + "-" + order;
        }

        private static bool IsReverseElement(SignData master, string elementId)
        {
            var slave = FindByElementId(master, elementId);
            return slave != null && SignLayoutPlacement.Normalize(slave.Placement) == SignLayoutPlacement.Reverse;
        }

        /// <summary>
        /// Trims, then cuts at the first space, so "5.16 extra" becomes "5.16"; null becomes empty.
        /// </summary>
        private static string NormalizeCode(string code)
        {
            var value = (code ?? "").Trim();
            var idx = value.IndexOf(' ');
            if (idx > 0) value = value.Substring(0, idx);
            return value;
        }

        /// <summary>
        /// Each dot-separated piece gives Number from its leading digits and Suffix from the rest,
        /// e.g. "1a" gives (1, "a"). A piece without leading digits gets 0 and its whole text as
        /// suffix; a digit run too large for int leaves Number at 0.
        /// </summary>
        private static List<CodeToken> TokenizeCode(string code)
        {
            var result = new List<CodeToken>();
            foreach (var raw in NormalizeCode(code).Split(new[] { '.' }))
            {
                var match = Regex.Match(raw ?? "", @"^(\d+)(.*)$");
                var number = 0;
                var suffix = raw ?? "";
                if (match.Success)
                {
                    int.TryParse(match.Groups[1].Value, out number);
                    suffix = match.Groups[2].Value ?? "";
                }
                result.Add(new CodeToken(number, suffix));
            }
            return result;
        }

        /// <summary>
        /// Empty pads the shorter code in ComparePlateCodes; Suffix is never null.
        /// </summary>
        private struct CodeToken
        {
            public static readonly CodeToken Empty = new CodeToken(0, "");
            public readonly int Number;
            public readonly string Suffix;

            public CodeToken(int number, string suffix)
            {
                Number = number;
                Suffix = suffix ?? "";
            }
        }
    }
}
