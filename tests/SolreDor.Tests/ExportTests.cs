/*
 * Builds the sign schedule workbook from a drawing the way RS_EXPORT does after its licence check,
 * then checks its cells, merges and totals. Two units of the export are also checked: the totals
 * for a code outside the categories, and where a merge list goes in a sheet. Export calls the
 * command's non-public steps by reflection: it loads the calculated masters, turns each master
 * into rows with its road name, adds the composite rows, prepares blocks and fills the template
 * into a new temporary file. Cells then reads that file back into a map from cell reference to
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AutocadPlugin.Commands;
using AutocadPlugin.Domain;
using AutocadPlugin.Export.Vedomost;
using AutocadPlugin.Services.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class ExportTests
    {
        readonly Drawing _d = new Drawing();

        public ExportTests()
        {
            // Loads the plug-in into the host before each test.
            AcadHost.Host.Load(typeof(ExportCommands).Assembly.Location);
        }

        /// <summary>RS_EXPORT after its licence check, up to the file name its dialog asks for.</summary>
        string Export()
        {
            var masters = SignScheduleJsonSyncService.LoadCalculatedMastersForExport(_d.Doc);
            // The road-name resolver and the row builder are not public, so they are fetched by
            // reflection.
            var roadName = (Func<SignData, string>)typeof(ExportCommands).GetMethod("BuildRoadNameResolver", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { _d.Doc });
            var build = typeof(ExportCommands).Assembly.GetType("AutocadPlugin.Support.SignRowBuilder").GetMethod("BuildRowsWithRoad");
            // One master can give several rows, one per sign on its post, and these are flattened
            // into a single list.
            var rows = masters.SelectMany(m => (List<SignRowDto>)build.Invoke(null, new object[] { m, roadName })).ToList();
            rows.AddRange(CompositeBlockPlacementService.LoadCompositeRowsForExport(_d.Doc));
            var preparer = new BlockPreparer();
            var prepared = preparer.BuildBlocks(rows).Select(preparer.PrepareForExcel).ToList();
            // The file gets a unique temporary name; the test deletes it after reading.
            string output = Path.Combine(Path.GetTempPath(), "vedomost-" + Guid.NewGuid().ToString("N") + ".xlsx");
            // The template is read from the Templates folder beside the plug-in assembly.
            string template = Path.Combine(Path.GetDirectoryName(typeof(ExportCommands).Assembly.Location), "Templates", "Vedomost_Znakov.xlsx");
            // Totals are computed from the raw rows, not from the prepared blocks.
            new VedomostExcelExporter().Export(template, output, prepared, TotalsCalculator.ComputeTotals(rows));
            return output;
        }

        static Dictionary<string, string> Cells(string path, out List<string> merges)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                // Only the first worksheet part is read; the merge ranges come back through the
                // out list.
                var part = doc.WorkbookPart.WorksheetParts.First();
                merges = part.Worksheet.Descendants<MergeCell>().Select(m => m.Reference.Value).ToList();
                // Keeps cells that have an inline string or a stored value: an inline string gives
                // its text, and any other cell gives its value as stored. ToDictionary throws on a
                // repeated reference.
                return part.Worksheet.Descendants<Cell>().Where(c => c.InlineString != null || c.CellValue != null)
                    .ToDictionary(c => c.CellReference.Value, c => c.InlineString != null ? c.InlineString.InnerText : c.CellValue.Text);
            }
        }

        [Fact]
        public void The_schedule_holds_a_row_per_line_with_codes_pickets_merges_road_and_totals()
        {
            // The axis runs 100 units along x with road "А-1", so signs at x = 40 and x = 60 get
            // pickets ПК0+40 and ПК0+60.
            _d.SetAxis(_d.AddPolyline(0, 0, 100, 0), "А-1");
            _d.Answer("40,5", "40,15");
            SignCommands.PlaceCode("2.1");
            _d.Answer("60,-5", "60,-15");
            SignCommands.PlaceCode("3.24");
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var master = ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .First(id => tr.GetObject(id, OpenMode.ForRead) is BlockReference b && b.Name == "3.24");
                SignDataService.TryRead(tr, master, out var data);
                // Adds a 3.1 slave below the 3.24 master and reapplies the group, so that post
                // holds two signs.
                data.Slaves.Add(new SlaveSpec { OrderIndex = 2, Code = "3.1", ElementId = "below", ParentElementId = data.LayoutElementId, Placement = "BELOW" });
                PostGroupService.ApplyGroupInTransaction(tr, _d.Db, master, data, 0.5);
                tr.Commit();
            }
            // Accepts the composite dialog, then places АПП at x = 30.
            Drawing.OnDialog = f => f.DialogResult = DialogResult.OK;
            _d.Answer("30,-5", "30,-15");
            SignCommands.PlaceCode("АПП");

            string written = Export();
            var cells = Cells(written, out var merges);
            File.Delete(written);
            // Data rows start at row 3 and are ordered by picket: the АПП at ПК0+30 first, then
            // 2.1, then 3.24.
            Assert.Equal("ПК0+30", cells["C3"]);
            Assert.Equal("АПП", cells["N3"]);
            Assert.Equal("ПК0+40", cells["C4"]);
            Assert.Equal("2.1", cells["G4"]);
            Assert.Equal("А-1", cells["B4"]);
            Assert.Equal("ПК0+60", cells["C5"]);
            Assert.Equal("3.24", cells["J5"]);
            // The slave takes its own row and shares the post's merged picket cell C5:C6.
            Assert.Equal("3.1", cells["J6"]);
            Assert.Contains("C5:C6", merges);
            // The totals follow the data, in rows 7 and 8.
            Assert.Equal("1", cells["G7"]);
            Assert.Equal("3", cells["C8"]);
        }

        [Fact]
        public void A_code_outside_the_seven_categories_counts_in_none_and_a_new_merge_keeps_the_schema_order()
        {
            // A master code outside the seven categories counts as one shield but in no category,
            // so Cat2 stays 0.
            var totals = TotalsCalculator.ComputeTotals(new List<SignRowDto> { new SignRowDto { Code = "8.2.1", IsMaster = true } });
            Assert.Equal(1, totals.TotalShields);
            Assert.Equal(0, totals.Cat2);

            var sheet = new Worksheet(new SheetData(), new SheetProtection(), new PageMargins());
            typeof(ExportCommands).Assembly.GetType("AutocadPlugin.Support.SpreadsheetUtil").GetMethod("AddMergeCell").Invoke(null, new object[] { sheet, "A1:B1" });
            // The OpenXML schema puts mergeCells after sheetProtection and before pageMargins, so
            // AddMergeCell must insert the new list there instead of appending it.
            Assert.Equal(new[] { "SheetData", "SheetProtection", "MergeCells", "PageMargins" }, sheet.ChildElements.Select(e => e.GetType().Name));
        }
    }
}
