/*
 * Turns a flat collection of sign rows into ordered picket blocks, then expands one block into
 * spreadsheet-ready lines. BuildBlocks drops null and WithoutSchedule rows and gathers signs
 * around each master sign by PostGroupId. It then splits those groups into axis-bound blocks,
 * keyed by axis identity and flagged as ramp blocks, and ordinary blocks, keyed by road, picket
 * text and note. Both sets are merged and sorted again so that letter pickets and ADDITIONAL axes
 * come first. PrepareForExcel rebuilds the groups from one block's Signs and emits a BlockLine per
 * physical row, using the same column-splitting rule that BuildBlocks used to size the block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AutocadPlugin.Export.Vedomost
{
    public sealed class BlockPreparer
    {
        /// <summary>
        /// A null input gives an empty list. Groups that pass IsNormalAxisRow become ramp blocks
        /// with a fixed note and one extra header row. Every other group is placed in a block by
        /// GroupKey, and that block gets a header row only when some sign in it has a picket note.
        /// </summary>
        public List<PicketBlock> BuildBlocks(IEnumerable<SignRowDto>? allSigns)
        {
            if (allSigns == null)
                return new List<PicketBlock>();

            var workable = allSigns.Where(s => s != null && !s.WithoutSchedule).ToList();
            var rows = BuildGroupEntries(workable);

            var blocks = new List<PicketBlock>();

            // Axis groups are compared case-insensitively. Groups sort by rank (0 for letter
            // pickets or ADDITIONAL axes, before 1), then by letter-picket value, then by smallest
            // PicketValue, then by key.
            foreach (var g in rows
                .Where(IsNormalAxisRow)
                .GroupBy(r => AxisGroupKey(r), StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s.Min(x => PicketRank(x.Sign)))
                .ThenBy(s => s.Min(x => LetterPicketSortValue(x.Sign)))
                .ThenBy(s => s.Min(x => x.Sign.PicketValue))
                .ThenBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A larger leading distance in the picket note sorts first. Notes without a
                // parseable number yield double.MinValue, so those rows come last among equal
                // picket values.
                var block = g.OrderBy(x => x.Sign.PicketValue)
                    .ThenByDescending(x => PicketNoteDistance(x.Sign))
                    .ThenBy(x => Norm(x.Sign.PicketNote), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => Norm(x.Sign.Code), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // After sorting, the first entry's master sign supplies the block's picket text
                // and road name.
                var master = block.First().Sign;
                var rowSigns = block.SelectMany(x => x.Rows).ToList();
                // Only groups with at least one post produce a RowKey. Groups that have only other
                // support, or no support at all, add none.
                var rowKeys = block.Where(x => x.Sign.PostCount > 0)
                    .Select(x => new RowKey(x.Sign.PostType, x.Sign.FoundationType, x.Sign.PostCount))
                    .ToList();

                // The row count passed here is CalculateRampRows: one header line plus each
                // group's physical rows, matching what PrepareForExcel emits for a ramp block.
                blocks.Add(new PicketBlock(
                    new PicketKey(master.PicketText, ""),
                    "На съезде",
                    true,
                    AxisGroupKey(block.First()),
                    RoadName(master),
                    rowSigns,
                    rowKeys,
                    CalculateRampRows(block)
                ));
            }

            // These keys compare ordinally, so unlike the axis keys they are case-sensitive. Signs
            // that differ only in note end up in separate blocks.
            foreach (var g in rows
                .Where(s => !IsNormalAxisRow(s))
                .GroupBy(s => GroupKey(s.Sign), StringComparer.Ordinal)
                .OrderBy(s => s.Min(x => PicketRank(x.Sign)))
                .ThenBy(s => s.Min(x => LetterPicketSortValue(x.Sign)))
                .ThenBy(s => s.Min(x => x.Sign.PicketValue))
                .ThenBy(s => s.Key, StringComparer.Ordinal))
            {
                var block = g.OrderBy(x => x.Sign.PicketValue)
                    .ThenBy(x => Norm(x.Sign.PicketText), StringComparer.Ordinal)
                    .ThenByDescending(x => PicketNoteDistance(x.Sign))
                    .ThenBy(x => Norm(x.Sign.PicketNote), StringComparer.Ordinal)
                    .ThenBy(x => Norm(x.Sign.Code), StringComparer.Ordinal)
                    .ToList();

                var firstRow = block.First();
                var master = firstRow.Sign;
                var rowSigns = block.SelectMany(x => x.Rows).ToList();
                var rowKeys = block.Where(x => x.Sign.PostCount > 0)
                    .Select(x => new RowKey(x.Sign.PostType, x.Sign.FoundationType, x.Sign.PostCount))
                    .ToList();

                bool hasPicketNotes = block.Any(x => !string.IsNullOrWhiteSpace(x.Sign.PicketNote));
                // Example: two groups needing 2 and 1 physical rows, with a picket note present,
                // give 2 + 1 + 1 = 4 rows. CalculatePhysicalRows already returns at least 1.
                int rowCount = Math.Max(1, CalculatePhysicalRows(block) + (hasPicketNotes ? 1 : 0));

                blocks.Add(new PicketBlock(
                    new PicketKey(master.PicketText, ""),
                    master.Note ?? "",
                    false,
                    "",
                    RoadName(master),
                    rowSigns,
                    rowKeys,
                    rowCount
                ));
            }

            // The final order mixes both block kinds. Rank, letter value and picket value come
            // from the block's master signs, or from its first non-null sign when no master is
            // present.
            return blocks
                .OrderBy(s => PicketRank(s))
                .ThenBy(s => LetterPicketSortValue(s))
                .ThenBy(s => PicketValue(s))
                .ThenBy(s => s == null ? "" : Norm(s.Key.PicketText), StringComparer.Ordinal)
                .ThenBy(s => s == null ? "" : Norm(s.AxisHandle), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A null block yields a placeholder with an empty line list. Otherwise the groups are
        /// rebuilt from the block's flattened Signs, and each group expands into one or more lines
        /// through AppendColumnLine.
        /// </summary>
        public PreparedBlock PrepareForExcel(PicketBlock block)
        {
            var lines = new List<BlockLine>();
            if (block == null)
                return new PreparedBlock(new PicketBlock(new PicketKey("", ""), "", new List<SignRowDto>(), new List<RowKey>(), 1), lines, "", "");

            var rows = BuildGroupEntries(block.Signs);

            if (block.IsRampBlock)
            {
                // In a ramp block the picket text always sits on a separate header line with the
                // right-hand cells suppressed. Each group line is then labelled with its own
                // PicketNote.
                lines.Add(new BlockLine
                {
                    IndexInBlock = 0,
                    PicketCell = block.Key.PicketText ?? "",
                    SuppressRightCells = true
                });

                foreach (var g in rows
                    .OrderBy(s => s.Sign.PicketValue)
                    .ThenByDescending(s => PicketNoteDistance(s.Sign))
                    .ThenBy(s => Norm(s.Sign.PicketNote), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(s => Norm(s.Sign.Code), StringComparer.OrdinalIgnoreCase))
                {
                    AppendColumnLine(lines, g, g.Sign.PicketNote);
                }
            }
            else
            {
                // Ordinary blocks get the header line only when some note exists. If so, group
                // lines show their notes; otherwise each group line shows its picket text
                // directly.
                bool hasPicketNotes = rows.Any(s => !string.IsNullOrWhiteSpace(s.Sign.PicketNote));

                if (hasPicketNotes)
                {
                    lines.Add(new BlockLine
                    {
                        IndexInBlock = 0,
                        PicketCell = block.Key.PicketText ?? "",
                        SuppressRightCells = true
                    });
                }

                foreach (var g in rows
                    .OrderBy(s => s.Sign.PicketValue)
                    .ThenByDescending(s => PicketNoteDistance(s.Sign))
                    .ThenBy(s => Norm(s.Sign.PicketNote), StringComparer.Ordinal)
                    .ThenBy(s => Norm(s.Sign.Code), StringComparer.Ordinal))
                {
                    var picketCell = hasPicketNotes ? g.Sign.PicketNote : g.Sign.PicketText;
                    AppendColumnLine(lines, g, picketCell);
                }
            }

            // AppendColumnLine leaves IndexInBlock unset, so positions are numbered here after all
            // lines are in place.
            for (int i = 0; i < lines.Count; i++) lines[i].IndexInBlock = i;

            return new PreparedBlock(block, lines, "", "");
        }

        /// <summary>
        /// Produces one entry per master sign. Members are all signs whose trimmed PostGroupId
        /// matches the master's, ignoring case, ordered masters first and then by code. A master
        /// with a blank id forms a group of itself alone. A non-master sign whose id matches no
        /// master appears in no entry.
        /// </summary>
        private static List<SignGroupEntry> BuildGroupEntries(IEnumerable<SignRowDto> signs)
        {
            var source = signs != null ? signs.Where(s => s != null).ToList() : new List<SignRowDto>();
            var masters = source.Where(s => s.IsMaster).ToList();
            var result = new List<SignGroupEntry>();

            foreach (var master in masters)
            {
                string key = Norm(master.PostGroupId);
                var members = source
                    .Where(s => IsInGroup(s, key, master))
                    .OrderByDescending(s => s.IsMaster)
                    .ThenBy(s => Norm(s.Code), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (!members.Any(s => s.IsMaster))
                    members.Insert(0, master);

                result.Add(new SignGroupEntry(master, members));
            }

            return result;
        }

        private static bool IsInGroup(SignRowDto? s, string groupKey, SignRowDto master)
        {
            if (s == null) return false;
            string key = Norm(s.PostGroupId);
            return !string.IsNullOrWhiteSpace(groupKey)
                ? string.Equals(key, groupKey, StringComparison.OrdinalIgnoreCase)
                : ReferenceEquals(s, master);
        }

        /// <summary>
        /// Writes one line per column bucket of the group. Only the first line carries the picket
        /// cell, the merge span and post data. The post data is foundation, post type and count
        /// when PostCount is positive, otherwise the trimmed OtherSupport text.
        /// </summary>
        private static void AppendColumnLine(List<BlockLine> lines, SignGroupEntry row, string picketCell)
        {
            var cols = BuildColumnRowsForCategories(row.Rows);
            int physicalCount = Math.Max(1, cols.Count);
            bool hasPostGroup = row.Sign.PostCount > 0;
            string otherSupport = Norm(row.Sign.OtherSupport);
            bool hasOtherSupport = !hasPostGroup && !string.IsNullOrWhiteSpace(otherSupport);

            for (int i = 0; i < physicalCount; i++)
            {
                var part = i < cols.Count ? cols[i] : new List<SignRowDto>();
                bool isCompositeApp = part.Any(s => s != null && s.IsCompositeApp);

                var line = new BlockLine
                {
                    PicketCell = i == 0 ? picketCell ?? "" : "",
                    PicketCellMergeRows = i == 0 ? physicalCount : 0,
                    SizeCell = Join(part.Select(s => s.Size)),
                    ShieldCell = Join(part.Select(s => s.ShieldSize)),
                    FoundationCell = i == 0 && hasPostGroup ? row.Sign.FoundationType ?? "" : "",
                    PostTypeCell = i == 0 && hasPostGroup ? row.Sign.PostType ?? "" : "",
                    PostCountCell = i == 0 && hasPostGroup ? row.Sign.PostCount : (int?)null,
                    OtherSupportCell = i == 0 && hasOtherSupport ? otherSupport : "",
                    PostInfoMergeRows = i == 0 && (hasPostGroup || hasOtherSupport) ? physicalCount : 0,
                    IsCompositeAppLine = isCompositeApp
                };

                // Signs whose code has no category, or whose category has no column for their
                // side, fill no category cell. They still count in the size and shield cells.
                foreach (var sign in part)
                {
                    int category = CategoryMapping.GetCategory(sign.Code);
                    if (category == 0)
                        continue;

                    int column = CategoryMapping.GetCategoryColumn(category, sign.Side);
                    if (column == 0)
                        continue;

                    string code = sign.Code ?? "";
                    if (line.CategoryCells.TryGetValue(column, out string? existingCode) && !string.IsNullOrWhiteSpace(existingCode))
                        line.CategoryCells[column] = existingCode + "\n" + code;
                    else
                        line.CategoryCells[column] = code;
                }

                lines.Add(line);
            }
        }

        /// <summary>
        /// Packs signs greedily into rows so that no row holds two signs for the same category
        /// column. Each sign joins the first row that has no sign for its column. Example: A and B
        /// on column 3 and C on column 5 give [A, C] and [B]. Unmapped signs always start a new
        /// row. Empty input yields one empty row, so a group still produces a line.
        /// </summary>
        private static List<List<SignRowDto>> BuildColumnRowsForCategories(List<SignRowDto>? rowSigns)
        {
            var result = new List<List<SignRowDto>>();
            if (rowSigns == null || rowSigns.Count == 0)
            {
                result.Add(new List<SignRowDto>());
                return result;
            }

            foreach (var sign in rowSigns)
            {
                int category = CategoryMapping.GetCategory(sign.Code);
                int column = category == 0 ? 0 : CategoryMapping.GetCategoryColumn(category, sign.Side);
                List<SignRowDto>? bucket = null;

                if (column != 0)
                {
                    bucket = result.FirstOrDefault(list => !list.Any(x =>
                    {
                        int xCategory = CategoryMapping.GetCategory(x.Code);
                        int xColumn = xCategory == 0 ? 0 : CategoryMapping.GetCategoryColumn(xCategory, x.Side);
                        return xColumn == column;
                    }));
                }

                if (bucket == null)
                {
                    bucket = new List<SignRowDto>();
                    result.Add(bucket);
                }

                bucket.Add(sign);
            }

            return result;
        }

        private static int CalculateRampRows(List<SignGroupEntry> rows)
        {
            return 1 + CalculatePhysicalRows(rows);
        }

        /// <summary>
        /// An empty collection counts as one row. Otherwise each group contributes its bucket
        /// count, at least one.
        /// </summary>
        private static int CalculatePhysicalRows(IReadOnlyCollection<SignGroupEntry> rows)
        {
            if (rows == null || rows.Count == 0)
                return 1;

            return rows.Sum(s => Math.Max(1, BuildColumnRowsForCategories(s.Rows).Count));
        }

        /// <summary>
        /// Checks run in a set order. Composite app signs depend only on a SECONDARY axis kind or
        /// on "от оси" (or the second literal) in the picket note. For other signs, ADDITIONAL is
        /// tested before AxisHandle, so an ADDITIONAL sign that has a handle is still not treated
        /// as axis-bound.
        /// </summary>
        private static bool IsNormalAxisRow(SignGroupEntry? row)
        {
            if (row == null || row.Sign == null)
                return false;

            var axisKind = Norm(row.Sign.AxisKind);
            string note;

            if (row.Sign.IsCompositeApp)
            {
                if (string.Equals(axisKind, "SECONDARY", StringComparison.OrdinalIgnoreCase))
                    return true;

                string compositeNote = Norm(row.Sign.PicketNote);
                return compositeNote.IndexOf("от оси", StringComparison.OrdinalIgnoreCase) >= 0
                    || compositeNote.IndexOf("РѕС‚ РѕСЃРё", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (!string.IsNullOrWhiteSpace(row.Sign.AxisUid) && string.Equals(axisKind, "SECONDARY", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(axisKind, "ADDITIONAL", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrWhiteSpace(row.Sign.AxisHandle))
                return true;

            note = Norm(row.Sign.Note);
            string picketNote = Norm(row.Sign.PicketNote);
            return string.Equals(note, "На съезде", StringComparison.OrdinalIgnoreCase)
                || picketNote.IndexOf("от оси", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The key prefers axis uid, then axis handle, then road plus picket text. The prefixes
        /// stop a uid and a handle with equal text from merging.
        /// </summary>
        private static string AxisGroupKey(SignGroupEntry row)
        {
            string uid = Norm(row.Sign.AxisUid);
            if (!string.IsNullOrWhiteSpace(uid))
                return "U|" + uid;

            string handle = Norm(row.Sign.AxisHandle);
            if (!string.IsNullOrWhiteSpace(handle))
                return "A|" + handle;

            return "P|" + Norm(row.Sign.RoadName) + "|" + Norm(row.Sign.PicketText);
        }

        /// <summary>
        /// Null signs share the empty key.
        /// </summary>
        private static string GroupKey(SignRowDto s)
        {
            return s == null ? "" : Norm(s.RoadName) + "|" + Norm(s.PicketText) + "|" + Norm(s.Note);
        }

        /// <summary>
        /// Uses the smallest picket value among master signs, falling back to all non-null signs. A
        /// block with no signs gives 0.
        /// </summary>
        private static double PicketValue(PicketBlock block)
        {
            if (block == null || block.Signs == null || block.Signs.Count == 0) return 0d;
            var masters = block.Signs.Where(s => s != null && s.IsMaster).ToList();
            if (masters.Count > 0) return masters.Min(s => s.PicketValue);
            return block.Signs.Where(s => s != null).Select(s => s.PicketValue).DefaultIfEmpty(0d).Min();
        }

        /// <summary>
        /// An empty block ranks 1, placing it after letter-picket and ADDITIONAL blocks.
        /// </summary>
        private static int PicketRank(PicketBlock block)
        {
            if (block == null || block.Signs == null || block.Signs.Count == 0) return 1;
            return block.Signs
                .Where(s => s != null && s.IsMaster)
                .DefaultIfEmpty(block.Signs.FirstOrDefault(s => s != null))
                .Min(s => PicketRank(s));
        }

        private static int LetterPicketSortValue(PicketBlock block)
        {
            // Empty blocks sort last among equal ranks.
            if (block == null || block.Signs == null || block.Signs.Count == 0) return int.MaxValue;
            return block.Signs
                .Where(s => s != null && s.IsMaster)
                .DefaultIfEmpty(block.Signs.FirstOrDefault(s => s != null))
                .Min(s => LetterPicketSortValue(s));
        }

        private static int PicketRank(SignRowDto? s)
        {
            string axisKind = Norm(s?.AxisKind);
            string picket = LetterPicket(s?.PicketText);
            if (string.Equals(axisKind, "ADDITIONAL", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(picket))
                return 0;
            return 1;
        }

        /// <summary>
        /// Value is number * 26 + letter index. Example: a suffix of Latin "b2" gives 2 * 26 + 1 =
        /// 53. A lone "b" gives 1. Letters outside a-z count as 26, and a suffix that does not
        /// parse leaves the number at 0. No suffix gives int.MaxValue.
        /// </summary>
        private static int LetterPicketSortValue(SignRowDto? s)
        {
            string picket = LetterPicket(s?.PicketText);
            if (string.IsNullOrWhiteSpace(picket))
                return int.MaxValue;

            char c = picket[0];
            int letter = c >= 'a' && c <= 'z' ? c - 'a' : 26;
            int number = 0;
            if (picket.Length > 1) int.TryParse(picket.Substring(1), out number);
            return number * 26 + letter;
        }

        /// <summary>
        /// Returns the text between the digits after "пк" and the first "+". Example: "ПК12б+30"
        /// gives "б". "ПК12+30" gives "" because only digits precede the plus. The result is also
        /// empty when "пк" or "+" is missing.
        /// </summary>
        private static string LetterPicket(string? s)
        {
            string v = Norm(s).ToLowerInvariant();
            int pk = v.IndexOf("пк", StringComparison.OrdinalIgnoreCase);
            int plus = v.IndexOf("+", StringComparison.Ordinal);
            if (pk < 0 || plus <= pk + 2) return "";

            int i = pk + 2;
            while (i < plus && char.IsDigit(v[i])) i++;
            if (i >= plus) return "";
            return v.Substring(i, plus - i);
        }

        /// <summary>
        /// Trims each value, drops blank ones and stacks the rest with newlines into one cell.
        /// </summary>
        private static string Join(IEnumerable<string> values)
        {
            if (values == null) return "";
            return string.Join("\n", values.Select(v => Norm(v)).Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private static string Norm(string? s)
        {
            return (s ?? "").Trim();
        }

        /// <summary>
        /// Reads the leading number of the picket note, accepting a comma as the decimal mark.
        /// Example: "12,5 м" gives 12.5. Notes that are blank, have no leading digit or fail to
        /// parse (such as "1.2.3") give double.MinValue.
        /// </summary>
        private static double PicketNoteDistance(SignRowDto? s)
        {
            string p = Norm(s?.PicketNote);
            if (string.IsNullOrWhiteSpace(p))
                return double.MinValue;

            int i = 0;
            while (i < p.Length && char.IsWhiteSpace(p[i])) i++;

            int start = i;
            bool hasDigit = false;

            while (i < p.Length)
            {
                char c = p[i];
                if (char.IsDigit(c))
                {
                    hasDigit = true;
                    i++;
                    continue;
                }

                if (c == '.' || c == ',')
                {
                    i++;
                    continue;
                }

                break;
            }

            if (!hasDigit || i <= start)
                return double.MinValue;

            string token = p.Substring(start, i - start).Replace(',', '.');
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return v;

            return double.MinValue;
        }

        private static string RoadName(SignRowDto? s)
        {
            return Norm(s?.RoadName);
        }

        /// <summary>
        /// Pairs a master sign with its group members. A null member list is replaced by an empty
        /// one, so Rows is never null.
        /// </summary>
        private sealed class SignGroupEntry
        {
            public readonly SignRowDto Sign;
            public readonly List<SignRowDto> Rows;

            public SignGroupEntry(SignRowDto sign, List<SignRowDto> rows)
            {
                Sign = sign;
                Rows = rows ?? new List<SignRowDto>();
            }
        }
    }
}
