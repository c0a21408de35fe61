/*
 * Checks the labels that the label service builds for placed signs: one label per code, picket and
 * note, which keeps its place when moved by hand, is hidden by the project toggles, and keeps its
 * height when sized by hand. The constructor places two signs without an axis and gives their
 * picket texts and notes directly: 2.1 at (10,10) with a 7.1.1 slave below it, and 3.24 at
 * (40,10). Labels lists the texts in the current space that carry an extension dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class LabelTests
    {
        readonly Drawing _d = new Drawing();

        public LabelTests()
        {
            AcadHost.Host.Load(typeof(SignLabelService).Assembly.Location);
            Place("2.1", 10, 10, "ПК0+10", "12.3 м от ПК0+00", new SlaveSpec { OrderIndex = 2, Code = "7.1.1", ElementId = "p", ParentElementId = "m", Placement = "BELOW" });
            Place("3.24", 40, 10, "ПК0+40", "3,5 м от оси");
        }

        void Place(string code, double x, double y, string picket, string note, params SlaveSpec[] slaves)
        {
            // Adds a block for the code with a PK attribute, then writes its sign data and group
            // in one committed transaction.
            var id = _d.AddSignBlock(code, x, y);
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var data = new SignData { Code = code, IsMaster = true, PostCount = 1, LayoutElementId = "m", PicketText = picket, PicketNote = note, Slaves = slaves.ToList() };
                PostGroupService.ApplyGroupInTransaction(tr, _d.Db, id, data, 0.5);
                tr.Commit();
            }
        }

        List<DBText> Labels()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().Where(t => !t.ExtensionDictionary.IsNull).ToList();
            }
        }

        [Fact]
        public void Rebuild_labels_every_sign_once_and_keeps_a_moved_label()
        {
            // Two signs, each with a code, a picket and a note, plus the slave's code, give seven
            // labels.
            SignLabelService.RebuildAll(_d.Db, 1.0);
            var texts = Labels().Select(t => t.TextString).OrderBy(t => t).ToArray();
            Assert.Equal(new[] { "12.3 м от ПК0+00", "2.1", "3,5 м от оси", "3.24", "7.1.1", "ПК0+10", "ПК0+40" }, texts);

            var picket = Labels().First(t => t.TextString == "ПК0+10");
            _d.Run("MOVE", picket.Handle.ToString(), "0,0", "5,5");
            var moved = Labels().First(t => t.TextString == "ПК0+10").Position;
            // Rebuilding again must add no labels and must keep the moved position.
            SignLabelService.RebuildAll(_d.Db, 1.0);
            Assert.Equal(7, Labels().Count);
            Assert.Equal(moved, Labels().First(t => t.TextString == "ПК0+10").Position);
            // LIST by the old handle still finds the picket text, so the same entity was kept
            // rather than replaced.
            Assert.Contains("Text = \"ПК0+10\"", _d.Run("LIST", picket.Handle.ToString()));
        }

        [Fact]
        public void Label_toggles_hide_code_labels_and_each_kind_of_note()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                ProjectSettingsService.Save(_d.Db, tr, new ProjectSettings { ShowSignCodes = false, ShowAxisDistance = false });
                tr.Commit();
            }
            SignLabelService.RebuildAll(_d.Db, 1.0);
            var hidden = Labels().Where(t => !t.Visible).Select(t => t.TextString).OrderBy(t => t);
            // The three code labels and the axis-distance note are hidden; the note measured from
            // a picket and both picket labels stay visible.
            Assert.Equal(new[] { "2.1", "3,5 м от оси", "3.24", "7.1.1" }, hidden);
        }

        [Fact]
        public void A_new_text_height_spares_hand_sized_labels_when_asked()
        {
            SignLabelService.RebuildAll(_d.Db, 1.0);
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var first = Labels().First(t => t.TextString == "2.1");
                ((DBText)tr.GetObject(first.ObjectId, OpenMode.ForWrite)).Height = 9;
                // The 2.1 label is set to height 9 by hand, and the saved text height becomes 4 in
                // the same transaction as the update.
                ProjectSettingsService.Save(_d.Db, tr, new ProjectSettings { SignTextHeight = 4 });
                SignLabelService.UpdateForPlacedSignsInTransaction(tr, _d.Db, 1.0, true, true, 2.5);
                tr.Commit();
            }
            Assert.Equal(9, Labels().First(t => t.TextString == "2.1").Height);
            // The hand-sized 2.1 label keeps 9, while 3.24 takes the saved height, 4.
            Assert.Equal(4, Labels().First(t => t.TextString == "3.24").Height);
        }
    }
}
