using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AutocadPlugin.Commands;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Views;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class SignEditTests
    {
        readonly Drawing _d = new Drawing();

        public SignEditTests()
        {
            AcadHost.Host.Load(typeof(SignEditCommands).Assembly.Location);
            _d.SetAxis(_d.AddPolyline(0, 0, 100, 0));
            _d.Answer("40,5", "40,15");
            // Each test starts from one master placed at 40 on a 100-long axis.
            SignCommands.PlaceCode("2.1");
        }

        BlockReference[] Blocks()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Where(b => !b.Name.StartsWith("SOLREDOR")).ToArray();
        }

        SignData Data(ObjectId id)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                SignDataService.TryRead(tr, id, out var data);
                return data;
            }
        }

        void Edit(System.Action<SignEditForm> act)
        {
            var master = Blocks().Single(b => Data(b.ObjectId).IsMaster);
            // Runs inside the modal dialog. The action edits the form, then OK is forced so the
            // edit is always applied.
            Drawing.OnDialog = f => { act((SignEditForm)f); if (f.DialogResult != DialogResult.OK) f.DialogResult = DialogResult.OK; };
            _d.Answer(master.Handle.ToString());
            SignEditCommands.EditPickedSign();
        }

        [Fact]
        public void Settings_rescale_the_signs_and_hide_code_labels()
        {
            // Sets scale 1.0 with code labels off; the message must count the one placed sign as
            // updated.
            Drawing.OnDialog = f => { f.Controls.Find("Scale", true)[0].Text = "1.0"; ((CheckBox)f.Controls.Find("ShowSignCodes", true)[0]).Checked = false; f.DialogResult = DialogResult.OK; };
            SignEditCommands.EditProjectSettings();
            Assert.Contains("[RS] Настройки применены. Обновлено знаков: 1.", _d.Output.ToString());
            Assert.Equal(1.0, Blocks().Single().ScaleFactors.X);
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var texts = ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToList();
                // Only the code label is hidden; the picket label stays visible.
                Assert.False(texts.Single(t => t.TextString == "2.1").Visible);
                Assert.True(texts.Single(t => t.TextString == "ПК0+40").Visible);
            }

            // Unparsable scale and text height are not applied, so the scale stays 1.0 and the
            // text height stays 2.5.
            Drawing.OnDialog = f => { f.Controls.Find("Scale", true)[0].Text = "abc"; f.Controls.Find("TextHeight", true)[0].Text = "1..5"; f.DialogResult = DialogResult.OK; };
            SignEditCommands.EditProjectSettings();
            Assert.Equal(1.0, SignScaleService.GetProjectSettings(_d.Doc).SignScale);
            Assert.Equal(2.5, SignScaleService.GetProjectSettings(_d.Doc).SignTextHeight);
            Assert.Equal(1.0, Blocks().Single().ScaleFactors.X);
        }

        [Fact]
        public void A_rescale_keeps_plates_on_their_own_blocks_and_markers_follow_it()
        {
            double Marker()
            {
                using (var tr = _d.Db.TransactionManager.StartTransaction())
                    return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                        .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Name.StartsWith("SOLREDOR_TRAFFIC")).ScaleFactors.X;
            }
            Assert.True(SignScaleService.ApplyProjectScale(_d.Doc, 0.8, out _, out _));
            // The traffic marker is scaled at twice the project scale: 0.8 gives 1.6, and 1.0
            // gives 2.0.
            Assert.Equal(1.6, Marker(), 6);

            Edit(f => f.AddElement("7.1.1", "Ниже"));
            string plate = Blocks().Single(b => BlockService.GetDefinitionCode(b.Name) == "7.1.1").Name;
            // The plate gets its own block definition, named by its code plus a suffix.
            Assert.StartsWith("7.1.1__", plate);
            Assert.True(SignScaleService.ApplyProjectScale(_d.Doc, 1.0, out _, out _));
            // The rescale must reuse that same definition rather than make another.
            Assert.Equal(plate, Blocks().Single(b => BlockService.GetDefinitionCode(b.Name) == "7.1.1").Name);
            Assert.Equal(2.0, Marker(), 6);
        }

        [Fact]
        public void Editing_adds_reorders_and_deletes_group_elements()
        {
            // The form's only numeric field sets the post count to 2, which is also remembered in
            // LastDefaults.
            Edit(f => { f.AddElement("7.1.1", "Ниже"); f.Controls.OfType<NumericUpDown>().Single().Value = 2; });
            var master = Blocks().Single(b => Data(b.ObjectId).IsMaster);
            Assert.Equal(new[] { "2.1", "7.1.1" }, Blocks().Select(b => BlockService.GetDefinitionCode(b.Name)).OrderBy(n => n));
            Assert.Equal(2, Data(master.ObjectId).PostCount);
            Assert.Equal("7.1.1", Data(master.ObjectId).Slaves.Single().Code);
            Assert.Equal(2, LastDefaults.PostCount);

            Edit(f => f.AddElement("3.24", "Правее"));
            string right = Data(master.ObjectId).Slaves.Single(s => s.Code == "3.24").ElementId;
            // Moving the RIGHT element up one step puts it first, so 3.24 becomes the master code.
            Edit(f => f.MoveElement(right, -1));
            Assert.Equal("3.24", Data(Blocks().Single(b => Data(b.ObjectId).IsMaster).ObjectId).Code);

            Edit(f => f.DeleteElement(Data(Blocks().Single(b => Data(b.ObjectId).IsMaster).ObjectId).Slaves.Single(s => s.Code == "7.1.1").ElementId));
            Assert.Equal(new[] { "2.1", "3.24" }, Blocks().Select(b => BlockService.GetDefinitionCode(b.Name)).OrderBy(n => n));
            // LastDefaults is static, so the post count is set back to 1 for later tests in this
            // process.
            LastDefaults.PostCount = 1;
        }

        [Fact]
        public void Deleting_the_last_element_erases_the_whole_group()
        {
            // Deleting the master's own element when no slaves are left erases the group and
            // reports it.
            Edit(f => f.DeleteElement(f.Data.LayoutElementId));
            Assert.Empty(Blocks());
            Assert.Contains("[RS] Знак удалён.", _d.Output.ToString());
        }

        [Fact]
        public void Group_rules_promote_a_face_moved_first_and_keep_a_removed_face_placement()
        {
            var data = new SignData
            {
                Code = "2.1", LayoutElementId = "m", IsMaster = true,
                Slaves = new List<SlaveSpec>
                {
                    new SlaveSpec { OrderIndex = 2, Code = "3.24", ElementId = "a", Placement = "RIGHT" },
                    new SlaveSpec { OrderIndex = 3, Code = "3.1", ElementId = "b", Placement = "BELOW" }
                }
            };
            // Moving "a" up promotes 3.24 to master, and the old master 2.1 becomes a slave.
            Assert.True(SignHierarchyService.MoveFace(data, "a", -1));
            Assert.Equal("3.24", data.Code);
            // Deleting the demoted face keeps the group, so whole is false.
            Assert.True(SignHierarchyService.DeleteElement(data, data.Slaves.Single(s => s.Code == "2.1").ElementId, out bool whole));
            Assert.False(whole);
            // The remaining slave takes RIGHT, the placement of the face that was removed.
            Assert.Equal("RIGHT", data.Slaves.Single().Placement);
            // "b" is now the last element, so it cannot move down.
            Assert.False(SignHierarchyService.MoveFace(data, "b", 1));
        }
    }
}
