/*
 * Places one composite "АПП" sign on a 100-unit axis along x for each test and checks how the sign
 * follows edits: moving its leader, a mark that names no rule, picking in a moved UCS, refreshing
 * labels, rescaling, and label heights set by hand. The constructor loads the sign plug-in and the
 * stationing plug-in, accepts the placement dialog and answers its two point prompts with (30,-5)
 * and (30,-15). It then keeps the leader polyline. Space reads the current space afresh on each
 * call, so Block and Label always see the entities as the latest command left them.
 */
using System.Linq;
using System.Windows.Forms;
using AutocadPlugin.Commands;
using AutocadPlugin.Services.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class CompositeTests
    {
        readonly Drawing _d = new Drawing();
        readonly ObjectId _leader;

        public CompositeTests()
        {
            AcadHost.Host.Load(typeof(SignCommands).Assembly.Location);
            AcadHost.Host.Load(typeof(StationingPlugin.PluginEntry).Assembly.Location);
            _d.SetAxis(_d.AddPolyline(0, 0, 100, 0));
            // The OK answer is consumed by the first dialog shown, the one that Place opens.
            Drawing.OnDialog = f => f.DialogResult = DialogResult.OK;
            _d.Answer("30,-5", "30,-15");
            CompositeBlockPlacementService.Place("АПП", out _);
            // The leader is taken as the last polyline in the current space after placement; the
            // axis was added before it.
            _leader = Space<Polyline>().Last().ObjectId;
        }

        /// <summary>
        /// Opens each entity of the current space for read in a short transaction and keeps those
        /// of type T; the transaction ends without commit.
        /// </summary>
        T[] Space<T>() where T : Entity
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
        }

        /// <summary>
        /// Single throws unless exactly one block reference has a name that starts with АПП.
        /// </summary>
        BlockReference Block => Space<BlockReference>().Single(b => b.Name.StartsWith("АПП"));
        /// <summary>
        /// Throws unless exactly one text in the current space has this string.
        /// </summary>
        DBText Label(string text) => Space<DBText>().Single(t => t.TextString == text);

        [Fact]
        public void Moving_the_leader_end_moves_and_relabels_the_sign_and_an_edit_keeps_its_marks()
        {
            string before = Block.Name;
            // MOVE selects the leader by its handle and shifts it by (10,20). The block was placed
            // at (30,-15), so it must end at (40,5), and its picket label must read ПК0+40 along
            // the axis from x = 0.
            _d.Run("MOVE", _leader.Handle.ToString(), "0,0", "10,20");
            Assert.Contains("[RS] АПП обновлено: 1.", _d.Output.ToString());
            Assert.Equal(new Point3d(40, 5, 0), Block.Position);
            // The block is renamed to match its new place.
            Assert.NotEqual(before, Block.Name);
            Assert.Contains(Space<DBText>(), t => t.TextString == "ПК0+40");

            Drawing.OnDialog = f => f.DialogResult = DialogResult.OK;
            // Accepting the edit dialog must succeed without an error message.
            Assert.True(CompositeBlockPlacementService.TryEdit(_d.Db, Label("АПП").ObjectId, out string error));
            Assert.Null(error);
            // LIST of the code label must still show its LABEL mark and the block's handle, which
            // ties the label to the moved block.
            Assert.Contains("(1 LABEL) (1 " + Block.Handle + ")", _d.Run("LIST", Label("АПП").Handle.ToString()));
        }

        [Fact]
        public void A_block_whose_mark_names_no_rule_is_still_moved_by_its_block_name()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var ext = (DBDictionary)tr.GetObject(Block.ExtensionDictionary, OpenMode.ForRead);
                // Replaces the second value of the block's SOLREDOR_COMPOSITE_BLOCK record with
                // "?", a text that names no rule.
                var mark = (Xrecord)tr.GetObject(ext.GetAt("SOLREDOR_COMPOSITE_BLOCK"), OpenMode.ForWrite);
                var values = mark.Data.AsArray();
                values[1] = new TypedValue((int)DxfCode.Text, "?");
                mark.Data = new ResultBuffer(values);
                tr.Commit();
            }
            // The move must still update the block, which is now found by its name starting with
            // АПП.
            _d.Run("MOVE", _leader.Handle.ToString(), "0,0", "10,20");
            Assert.Contains("[RS] АПП обновлено: 1.", _d.Output.ToString());
            Assert.Equal(new Point3d(40, 5, 0), Block.Position);
        }

        [Fact]
        public void Points_picked_in_a_moved_UCS_place_the_block_at_their_world_position()
        {
            // The UCS is shifted 10 units along x, so points picked at (50,-5) and (50,-15) lie at
            // (60,-5) and (60,-15) in world coordinates.
            _d.Doc.Editor.CurrentUserCoordinateSystem = Matrix3d.Displacement(new Vector3d(10, 0, 0));
            Drawing.OnDialog = f => f.DialogResult = DialogResult.OK;
            _d.Answer("50,-5", "50,-15");
            CompositeBlockPlacementService.Place("АПП", out _);
            Assert.Contains(Space<BlockReference>(), b => b.Name.StartsWith("АПП") && b.Position.Equals(new Point3d(60, -15, 0)));
        }

        [Fact]
        public void Refreshing_all_labels_keeps_a_moved_label_and_export_rows_carry_the_picket()
        {
            // The picket label is shifted 3 units along x before all labels are refreshed.
            _d.Run("MOVE", Label("ПК0+30").Handle.ToString(), "0,0", "3,0");
            var moved = Label("ПК0+30").Position;
            // One composite block is refreshed, and the moved label keeps its place.
            Assert.Equal(1, CompositeBlockPlacementService.RefreshAllLabels(_d.Db));
            Assert.Equal(moved, Label("ПК0+30").Position);

            // The sign's single export row carries its picket text and is marked as a composite
            // АПП row.
            var row = CompositeBlockPlacementService.LoadCompositeRowsForExport(_d.Doc).Single();
            Assert.Equal("ПК0+30", row.PicketText);
            Assert.True(row.IsCompositeApp);
        }

        [Fact]
        public void A_new_scale_rescales_the_block_and_keeps_label_offsets_in_proportion()
        {
            // The code label is lifted 3 units by hand before the scale changes.
            _d.Run("MOVE", Label("АПП").Handle.ToString(), "0,0", "0,3");
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                // One block is rescaled, and its X scale ends at 1.0.
                Assert.Equal(1, CompositeBlockPlacementService.ApplyScaleInTransaction(tr, _d.Db, 0.5, 1.0, 2.5, 2.5, true, true, true));
                tr.Commit();
            }
            Assert.Equal(1.0, Block.ScaleFactors.X);
            // Half a text height beside the block's doubled edge (30 - 0.02 - 1.25), and the hand offset doubled.
            Assert.Equal(28.73, Label("АПП").AlignmentPoint.X, 6);
            // The base y is -15, and the hand lift of 3 becomes 6, so the label ends at y = -9.
            Assert.Equal(-15 + 2 * 3, Label("АПП").AlignmentPoint.Y, 6);
        }

        [Fact]
        public void A_hand_sized_label_keeps_its_height_when_the_settings_change()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                ((DBText)tr.GetObject(Label("АПП").ObjectId, OpenMode.ForWrite)).Height = 9;
                tr.Commit();
            }
            foreach (var height in new[] { "3", "4" })
            {
                // Each round accepts the settings dialog with scale 1.0 and a new text height;
                // OnDialog is set again in each round because every dialog consumes it.
                Drawing.OnDialog = f => { f.Controls.Find("Scale", true)[0].Text = "1.0"; f.Controls.Find("TextHeight", true)[0].Text = height; f.DialogResult = DialogResult.OK; };
                SignEditCommands.EditProjectSettings();
                Assert.Equal(9, Label("АПП").Height);
            }
            // The picket label was not sized by hand, so it follows the last height, 4.
            Assert.Equal(4, Label("ПК0+30").Height);
        }
    }
}
