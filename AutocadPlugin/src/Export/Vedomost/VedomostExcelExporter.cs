/*
 * Fills a copy of the schedule template with the prepared sign blocks. The totals rows are first
 * shifted down to make room. The first line is then written into template row 3, and each further
 * line is cloned from that row and inserted in order. Each block gets a running number, and its №,
 * road and note cells are merged over all its lines. The totals, category counts and type lists
 * are then written at the shifted totals row, and the sheet is saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutocadPlugin.Support;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace AutocadPlugin.Export.Vedomost
{
    /// <summary>
    /// Fills the schedule template (Templates/Vedomost_Znakov.xlsx). Its first sheet has the column headers in
    /// row 2, one styled data row in row 3 and the totals from row 4: the category totals under their column
    /// pairs, then in column C the shields, extra shields, posts, extra posts, foundations and composite signs.
    /// Columns: A №, B road, C picket, D note, E..R the category/side columns of CategoryMapping, S size,
    /// T shield, U post type, V post count, W foundation, X other support. One sheet row is written per
    /// BlockLine; the posts and foundations by type are listed below the totals.
    /// </summary>
    public sealed class VedomostExcelExporter
    {
        private const uint DataRow = 3;
        private const uint TotalsRow = 4;
        private const int NumberColumn = 1, RoadColumn = 2, PicketColumn = 3, NoteColumn = 4;
        /// <summary>
        /// These are 1-based column numbers: 19 to 24 are S to X.
        /// </summary>
        private const int SizeColumn = 19, ShieldColumn = 20, PostTypeColumn = 21, PostCountColumn = 22, FoundationColumn = 23, OtherSupportColumn = 24;

        public void Export(string templatePath, string outputPath, List<PreparedBlock> blocks, TotalsData totals)
        {
            // The output file is overwritten if it exists, and only the copy is opened for
            // editing.
            File.Copy(templatePath, outputPath, true);
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(outputPath, true))
            {
                WorksheetPart part = SpreadsheetUtil.GetFirstWorksheetPart(document.WorkbookPart);
                Worksheet sheet = part.Worksheet;
                SheetData data = SpreadsheetUtil.GetSheetData(part);
                // The template must contain row 3, or First throws.
                Row template = data.Elements<Row>().First(r => r.RowIndex != null && r.RowIndex.Value == DataRow);

                int lineCount = blocks.Sum(b => b.Lines.Count);
                // Example: with 5 lines, the rows from 4 move down by 4, so the totals start at
                // row 8. With 0 or 1 line nothing shifts.
                if (lineCount > 1) SpreadsheetUtil.ShiftRows(sheet, TotalsRow, lineCount - 1);

                uint rowIndex = DataRow;
                Row previous = template;
                int number = 0;
                foreach (PreparedBlock block in blocks)
                {
                    uint blockStart = rowIndex;
                    foreach (BlockLine line in block.Lines)
                    {
                        Row row = template;
                        // Only the first line goes into the template row itself. Each later line
                        // gets a clone of that row at its own index, inserted after the previous
                        // row so the rows stay in order.
                        if (rowIndex != DataRow)
                        {
                            row = SpreadsheetUtil.CloneRowAt(template, rowIndex);
                            data.InsertAfter(row, previous);
                        }
                        WriteLine(sheet, row, line, rowIndex);
                        previous = row;
                        rowIndex++;
                    }
                    // A block with no lines gets no number, so the numbering stays consecutive.
                    if (rowIndex == blockStart) continue;

                    // The № counts blocks, not lines, and is written on the block's first row.
                    Row first = SpreadsheetUtil.GetOrCreateRow(data, blockStart);
                    SpreadsheetUtil.SetNumberValue(SpreadsheetUtil.GetOrCreateCell(first, NumberColumn), ++number);
                    SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(first, RoadColumn), block.Block.RoadName);
                    SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(first, NoteColumn), block.Block.Note);
                    foreach (int column in new[] { NumberColumn, RoadColumn, NoteColumn })
                        Merge(sheet, column, blockStart, (int)(rowIndex - blockStart));
                }

                // This matches the shift above: with 5 lines the totals go to row 8, and with 0
                // lines to row 4.
                WriteTotals(data, totals, TotalsRow + (uint)System.Math.Max(0, lineCount - 1));
                sheet.Save();
            }
        }

        private static void WriteLine(Worksheet sheet, Row row, BlockLine line, uint rowIndex)
        {
            SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, PicketColumn), line.PicketCell);
            Merge(sheet, PicketColumn, rowIndex, line.PicketCellMergeRows);
            foreach (var category in line.CategoryCells)
                SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, category.Key), category.Value);
            // When this flag is set, only the picket and category cells are written, and no size,
            // shield or post merges are added.
            if (line.SuppressRightCells) return;

            SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, SizeColumn), line.SizeCell);
            SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, ShieldColumn), line.ShieldCell);
            SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, PostTypeColumn), line.PostTypeCell);
            // A missing post count leaves that cell as the cloned or template row had it.
            if (line.PostCountCell.HasValue)
                SpreadsheetUtil.SetNumberValue(SpreadsheetUtil.GetOrCreateCell(row, PostCountColumn), line.PostCountCell.Value);
            SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, FoundationColumn), line.FoundationCell);
            SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, OtherSupportColumn), line.OtherSupportCell);
            // Columns U to X are merged by PostInfoMergeRows, while size and shield are never
            // merged.
            for (int column = PostTypeColumn; column <= OtherSupportColumn; column++)
                Merge(sheet, column, rowIndex, line.PostInfoMergeRows);
        }

        private static void Merge(Worksheet sheet, int column, uint firstRow, int rows)
        {
            // A span of 0 or 1 row adds no merge. Example: column 3, row 5 and 3 rows give the
            // range from C5 to C7.
            if (rows <= 1) return;
            SpreadsheetUtil.AddMergeCell(sheet, SpreadsheetUtil.BuildCellReference(column, firstRow) + ":" + SpreadsheetUtil.BuildCellReference(column, firstRow + (uint)rows - 1));
        }

        private static void WriteTotals(SheetData data, TotalsData totals, uint totalsRow)
        {
            Row categories = SpreadsheetUtil.GetOrCreateRow(data, totalsRow);
            // The seven category totals go in each category's left-side column on the totals row.
            int[] byCategory = { totals.Cat1, totals.Cat2, totals.Cat3, totals.Cat4, totals.Cat5, totals.Cat6, totals.Cat7 };
            for (int category = 1; category <= 7; category++)
                SpreadsheetUtil.SetNumberValue(SpreadsheetUtil.GetOrCreateCell(categories, CategoryMapping.GetCategoryColumn(category, SignSide.Left)), byCategory[category - 1]);

            int[] counts = { totals.TotalShields, totals.ExtraShields, totals.TotalPosts, totals.ExtraPosts, totals.TotalFoundations, totals.TotalCompositeApps };
            // The six counts go down column C, one row each, starting one row below the totals
            // row.
            for (int i = 0; i < counts.Length; i++)
                SpreadsheetUtil.SetNumberValue(SpreadsheetUtil.GetOrCreateCell(SpreadsheetUtil.GetOrCreateRow(data, totalsRow + 1 + (uint)i), PicketColumn), counts[i]);

            // Example: with the totals at row 4, the counts fill rows 5 to 10 and the type lists
            // start at row 11. Post types come first, then foundation types, each ordered by key.
            uint listRow = totalsRow + 1 + (uint)counts.Length;
            foreach (var list in new[] { new { Title = "Тип стоек: ", Items = totals.PostsByType }, new { Title = "Тип фундаментов: ", Items = totals.FoundationsByType } })
            {
                foreach (var item in list.Items.OrderBy(i => i.Key))
                {
                    Row row = SpreadsheetUtil.GetOrCreateRow(data, listRow++);
                    SpreadsheetUtil.SetInlineText(SpreadsheetUtil.GetOrCreateCell(row, NumberColumn), list.Title + item.Key);
                    SpreadsheetUtil.SetNumberValue(SpreadsheetUtil.GetOrCreateCell(row, PicketColumn), item.Value);
                }
            }
        }
    }
}
