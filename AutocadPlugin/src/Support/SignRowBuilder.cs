/*
 * Turns one placed sign into the flat rows of the sign schedule that TotalsCalculator sums: a
 * master row for the host sign, then one row per slave component. Every row copies the host's
 * post, foundation, picket, axis and schedule fields, so rows differ only in IsMaster, Code, Size
 * and ShieldSize. Because the totals count posts and foundations only on master rows, the copies
 * on slave rows do not inflate them.
 */
using System.Collections.Generic;
using System.Linq;
using AutocadPlugin.Domain;
using AutocadPlugin.Export.Vedomost;
using AutocadPlugin.Services.Cad;

namespace AutocadPlugin.Support
{
    static class SignRowBuilder
    {
        public static List<SignRowDto> BuildRows(SignData sign)
        {
            return BuildRowsWithRoad(sign, null);
        }

        // roadNameResolver returns the road name for the given host sign, if any.
        public static List<SignRowDto> BuildRowsWithRoad(SignData sign, System.Func<SignData, string> roadNameResolver)
        {
            var rows = new List<SignRowDto>();
            // A null sign yields an empty list rather than null, so callers can append the result
            // without checks.
            if (sign is null) return rows;

            // The resolver is called once per sign and the name is shared by all its rows; a null
            // resolver or a null result both become an empty road name.
            string roadName = roadNameResolver is not null ? roadNameResolver(sign) ?? "" : "";
            // The master row is added first so it always leads its group.
            rows.Add(CreateRow(sign, true, sign.Code, sign.Size, sign.ShieldSize, roadName));

            if (sign.Slaves is not null && sign.Slaves.Count > 0)
            {
                // OrderBy is a stable sort, so slaves with equal OrderIndex keep their list order.
                foreach (SlaveSpec slave in sign.Slaves.OrderBy(s => s.OrderIndex))
                    rows.Add(CreateRow(sign, false, slave.Code, slave.Size, slave.ShieldSize, roadName));
            }
            return rows;
        }

        private static SignRowDto CreateRow(SignData sign, bool isMaster, string code, string size, string shieldSize, string roadName)
        {
            return new SignRowDto
            {
                IsMaster             = isMaster,
                PostGroupId          = sign.PostGroupId,
                Code                 = BlockService.GetDisplayCode(code)   ?? "",
                Size                 = size  ?? "",
                ShieldSize           = shieldSize ?? "",
                Side                 = ParseSide(sign.Side),
                PostType             = sign.PostType     ?? "",
                PostCount            = sign.PostCount,
                FoundationType       = sign.FoundationType ?? "",
                OtherSupport         = sign.OtherSupport  ?? "",
                PicketText           = sign.PicketText    ?? "",
                PicketValue          = sign.PicketValue,
                PicketNote           = sign.PicketNote    ?? "",
                Note                 = sign.Note          ?? "",
                AxisHandle           = sign.AxisHandle    ?? "",
                AxisUid              = sign.AxisUid        ?? "",
                AxisKind             = sign.AxisKind       ?? "",
                RoadName             = roadName ?? "",
                WithoutSchedule      = sign.WithoutSchedule,
            };
        }

        private static SignSide ParseSide(string side)
        {
            if (string.IsNullOrWhiteSpace(side)) return SignSide.Left;
            string normalized = side.Trim().ToUpperInvariant();
            // Matching is on the trimmed, upper-cased text: "правая" becomes "ПРАВАЯ", contains
            // "ПРАВ" and maps to Right; blank or unrecognised values fall back to Left, which
            // CategoryMapping.GetCategoryColumn treats as the first of a category's two columns.
            if (normalized == "R" || normalized.Contains("ПРАВ") || normalized.Contains("RIGHT") || normalized == "П") return SignSide.Right;
            if (normalized == "L" || normalized.Contains("ЛЕВ") || normalized.Contains("LEFT")  || normalized == "Л") return SignSide.Left;
            return SignSide.Left;
        }
    }
}
