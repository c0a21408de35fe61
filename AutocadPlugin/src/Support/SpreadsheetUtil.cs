/*
 * Low-level helpers for editing an Open XML worksheet in place: converting between column numbers
 * and letters, splitting and building A1-style references, locating sheets, and finding or
 * inserting rows, cells and merge ranges. Rows and cells are inserted at their sorted position
 * rather than appended, because the spreadsheet format expects rows in ascending RowIndex and
 * cells in ascending column order within a row. ShiftRows moves row numbers, cell references and
 * merge ranges together. CloneRowAt produces an empty copy of a styled row for a new index.
 * RemoveMergeCellsInRange clears merges over a band of rows.
 */
using System;
using System.Linq;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;

namespace AutocadPlugin.Support
{
    static class SpreadsheetUtil
    {
        // ===================================================================
        // Column arithmetic
        // ===================================================================

        public static string ColumnLetters(int columnIndex)
        {
            // Bijective base 26 with A=1..Z=26: for 28, offset (27 % 26)=1 gives "B" and remaining
            // (28-1)/26=1; then offset 0 gives "A", so the result is "AB". Zero or negative input
            // returns an empty string.
            int remaining = columnIndex;
            string letters = "";
            while (remaining > 0)
            {
                int offset = (remaining - 1) % 26;
                letters = Convert.ToChar('A' + offset) + letters;
                remaining = (remaining - offset) / 26;
            }
            return letters;
        }

        public static int ColumnNameToIndex(string columnName)
        {
            // Inverse of ColumnLetters, treating each character as an uppercase letter worth
            // 1..26: "AB" gives 0*26+1=1, then 1*26+2=28.
            int index = 0;
            foreach (var ch in columnName)
            {
                index *= 26;
                index += ch - 'A' + 1;
            }
            return index;
        }

        // ===================================================================
        // Reference helpers
        // ===================================================================

        public static string BuildCellReference(int columnIndex, uint rowIndex)
        {
            return SpreadsheetUtil.ColumnLetters(columnIndex) + rowIndex.ToString(CultureInfo.InvariantCulture);
        }

        public static void SplitCellReference(string cellReference, out string column, out uint row)
        {
            // Letters before the first non-letter form the column and the rest is parsed as the
            // row, so "C12" gives "C" and 12; a reference with no digits makes uint.Parse throw a
            // FormatException.
            column = new string(cellReference.TakeWhile(char.IsLetter).ToArray());
            string digits = new string(cellReference.SkipWhile(char.IsLetter).ToArray());
            row = uint.Parse(digits, CultureInfo.InvariantCulture);
        }

        // ===================================================================
        // Sheet / SheetData navigation
        // ===================================================================

        public static WorksheetPart GetFirstWorksheetPart(WorkbookPart wbPart)
        {
            // Sheets are taken in the order of the workbook's Sheets element, which is the tab
            // order; an empty workbook throws rather than returning null.
            Sheet sheet = wbPart.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault();
            if (sheet is null)
                throw new InvalidOperationException("Workbook has no sheets.");
            return (WorksheetPart)wbPart.GetPartById(sheet.Id!);
        }

        public static WorksheetPart GetWorksheetPart(WorkbookPart wbPart, int sheetIndex1Based)
        {
            if (wbPart is null) throw new ArgumentNullException(nameof(wbPart));
            if (sheetIndex1Based < 1) throw new ArgumentOutOfRangeException(nameof(sheetIndex1Based));

            // sheetIndex1Based=1 maps to the first Sheet element; an index past the end throws.
            var sheets = wbPart.Workbook.Sheets!.Elements<Sheet>().ToList();
            if (sheets.Count < sheetIndex1Based)
                throw new InvalidOperationException("Workbook has no sheet with index " + sheetIndex1Based);

            var sheet = sheets[sheetIndex1Based - 1];
            return (WorksheetPart)wbPart.GetPartById(sheet.Id!);
        }

        public static SheetData GetSheetData(WorksheetPart worksheetPart)
        {
            // Returns null when the worksheet has no SheetData child.
            return worksheetPart.Worksheet.GetFirstChild<SheetData>();
        }

        public static Row GetOrCreateRow(SheetData sheetData, uint rowIndex)
        {
            Row row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex is not null && r.RowIndex.Value == rowIndex);
            if (row is not null) return row;

            row = new Row { RowIndex = rowIndex };
            // The new row goes before the first row with a higher index to keep rows ascending:
            // with rows 2 and 5 present, row 3 is inserted before 5; with no higher row it is
            // appended.
            Row next = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex is not null && r.RowIndex.Value > rowIndex);
            if (next is not null) sheetData.InsertBefore(row, next);
            else sheetData.Append(row);
            return row;
        }

        public static Cell GetOrCreateCell(Row row, int columnIndex)
        {
            // The row must have a RowIndex; the lookup compares reference text exactly, so it only
            // finds cells whose references are in uppercase A1 form.
            string reference = BuildCellReference(columnIndex, row.RowIndex!.Value);   // column-letter + row-number reference

            Cell cell = row.Elements<Cell>()
                        .FirstOrDefault(c => c.CellReference is not null &&
                                             c.CellReference.Value == reference);
            if (cell is not null) return cell;

            // New cell must be inserted at the correct position (ascending column order)
            Cell before = null;
            // Every existing cell must carry a CellReference here. For row 4 holding A4 and C4,
            // column 2 builds "B4"; C4's index 3 exceeds 2, so B4 is inserted before it.
            foreach (var existing in row.Elements<Cell>())
            {
                SplitCellReference(existing.CellReference!.Value, out string column, out uint rowNumber);
                if (SpreadsheetUtil.ColumnNameToIndex(column) > columnIndex) { before = existing; break; }
            }

            cell = new Cell { CellReference = reference };
            if (before is not null) row.InsertBefore(cell, before);
            else row.Append(cell);
            return cell;
        }

        public static void SetInlineText(Cell cell, string text)
        {
            // The cached CellValue is cleared so the cell holds only the inline string; Preserve
            // keeps leading and trailing spaces, and null text becomes empty.
            cell.DataType = CellValues.InlineString;
            cell.CellValue = null;
            cell.InlineString = new InlineString(new Text(text ?? "")
            {
                Space = SpaceProcessingModeValues.Preserve
            });
        }

        public static void SetNumberValue(Cell cell, int value)
        {
            // The number is written with invariant culture, and any inline string is dropped so
            // the two value forms never coexist.
            cell.DataType = CellValues.Number;
            cell.InlineString = null;
            cell.CellValue = new CellValue(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The MergeCells element has its own place in the worksheet schema order (after SheetData
        /// and any sheet protection, auto filter or sort state), so it is added there rather than
        /// appended.
        /// </summary>
        public static MergeCells GetOrCreateMergeCells(Worksheet worksheet)
        {
            MergeCells mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells is not null) return mergeCells;

            mergeCells = new MergeCells();
            // Passing true makes AddChild throw instead of silently skipping when the element
            // cannot be placed at its schema position.
            worksheet.AddChild(mergeCells, true);
            return mergeCells;
        }

        public static void AddMergeCell(Worksheet worksheet, string reference)
        {
            MergeCells mergeCells = SpreadsheetUtil.GetOrCreateMergeCells(worksheet);
            // Only an identical reference string counts as a duplicate: "A1:B2" is skipped if
            // already present, but an overlapping range such as "A1:C2" is still added.
            bool already = mergeCells.Elements<MergeCell>().Any(m => m.Reference is not null && m.Reference.Value == reference);
            if (!already)
                mergeCells.Append(new MergeCell { Reference = reference });
        }

        public static void RemoveMergeCellsInRange(Worksheet worksheet, uint firstRow, uint lastRow)
        {
            MergeCells mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells is null) return;

            var toRemove = new System.Collections.Generic.List<MergeCell>();
            // A merge is removed when its row span overlaps firstRow..lastRow, whatever its
            // columns: "A3:D5" with rows 5..8 goes because 5 >= 5 and 3 <= 8. References without a
            // colon are left alone.
            foreach (MergeCell mergeCell in mergeCells.Elements<MergeCell>())
            {
                string reference = mergeCell.Reference is not null ? mergeCell.Reference.Value : "";
                if (!string.IsNullOrEmpty(reference) && reference.Contains(":"))
                {
                    string start = reference.Split(':')[0];
                    string end = reference.Split(':')[1];
                    SplitCellReference(start, out _, out uint startRow);
                    SplitCellReference(end, out _, out uint endRow);
                    if (endRow >= firstRow && startRow <= lastRow)
                        toRemove.Add(mergeCell);
                }
            }
            // Removal happens after the scan so the element list is not changed while it is being
            // enumerated.
            foreach (MergeCell mergeCell in toRemove)
            {
                mergeCell.Remove();
            }
            // An emptied MergeCells container is removed too, so no empty element is left in the
            // worksheet.
            if (!mergeCells.Elements<MergeCell>().Any())
            {
                mergeCells.Remove();
            }
        }

        public static void ShiftRows(Worksheet worksheet, uint fromRow, int offset)
        {
            SheetData sheetData = worksheet.GetFirstChild<SheetData>();
            if (sheetData is null) return;

            // Shift all rows and cell references in the sheet
            foreach (Row row in sheetData.Elements<Row>())
            {
                // Rows keep their place in SheetData and only their numbers change. Rows below
                // fromRow are untouched, so a positive offset leaves the order ascending. Each
                // cell's new row number comes from its own reference.
                if (row.RowIndex is not null && row.RowIndex.Value >= fromRow)
                {
                    uint newIndex = row.RowIndex.Value + (uint)offset;
                    row.RowIndex.Value = newIndex;
                    foreach (Cell cell in row.Elements<Cell>())
                    {
                        if (cell.CellReference is not null)
                        {
                            string column;
                            uint rowNumber;
                            SplitCellReference(cell.CellReference.Value, out column, out rowNumber);
                            uint newRowNumber = rowNumber + (uint)offset;
                            cell.CellReference.Value = column + newRowNumber.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            // Shift any merge cell references
            MergeCells mergeCells = worksheet.Elements<MergeCells>().FirstOrDefault();
            if (mergeCells is not null)
            {
                foreach (MergeCell mergeCell in mergeCells.Elements<MergeCell>())
                {
                    if (mergeCell.Reference is null) continue;
                    string reference = mergeCell.Reference.Value;
                    if (!string.IsNullOrEmpty(reference) && reference.Contains(":"))
                    {
                        string start = reference.Split(':')[0];
                        string end = reference.Split(':')[1];
                        SplitCellReference(start, out string startColumn, out uint startRow);
                        SplitCellReference(end, out string endColumn, out uint endRow);
                        // Each end of a merge moves independently: with fromRow 5 and offset 2,
                        // "A3:A6" becomes "A3:A8", stretching a merge that starts above the shift
                        // point.
                        if (startRow >= fromRow) startRow += (uint)offset;
                        if (endRow >= fromRow) endRow += (uint)offset;
                        mergeCell.Reference.Value = startColumn + startRow.ToString(CultureInfo.InvariantCulture) + ":" + endColumn + endRow.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        public static Row CloneRowAt(Row template, uint rowIndex)
        {
            // The deep clone keeps cell attributes such as styles, while the loop clears value,
            // inline text and type, leaving empty formatted cells.
            var clone = (Row)template.CloneNode(true);
            clone.RowIndex = rowIndex;
            foreach (Cell cell in clone.Elements<Cell>())
            {
                if (cell.CellReference is null) continue;
                SplitCellReference(cell.CellReference.Value, out string column, out _);
                cell.CellReference.Value = column + rowIndex.ToString(CultureInfo.InvariantCulture);
                cell.CellValue = null;
                cell.InlineString = null;
                cell.DataType = null;
            }
            // The clone is detached; the caller must insert it into SheetData at a free row index.
            return clone;
        }
    }
}
