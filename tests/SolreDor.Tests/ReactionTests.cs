/*
 * Builds a drawing through the host with both plugins loaded: a 100-unit axis, plus a "2.1" sign
 * placed by PlaceCode from two queued points. A "3.24" slave is then added to the sign's right and
 * the labels are rebuilt. Tests run host commands such as ERASE, CUTCLIP and COPY, along with the
 * content audit and migrate commands. They then read entities and sign data back to see how
 * groups, labels and axes were reconciled. All, Signs and Data each open their own short
 * transaction to read the current state.
 */
using System.Collections.Generic;
using System.Linq;
using AutocadPlugin.Commands;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using StationingPlugin;
using Xunit;

namespace SolreDor.Tests
{
    /// <summary>Edits made through the host, and how the reactors and the content commands answer them.</summary>
    [Collection("process-wide state")]
    public class ReactionTests
    {
        readonly Drawing _d = new Drawing();
        readonly ObjectId _axis;

        public ReactionTests()
        {
            AcadHost.Host.Load(typeof(SignCommands).Assembly.Location);
            AcadHost.Host.Load(typeof(PluginEntry).Assembly.Location);
            _axis = _d.SetAxis(_d.AddPolyline(0, 0, 100, 0));
            // Points consumed by PlaceCode's prompts when the sign is placed.
            _d.Answer("40,5", "40,15");
            SignCommands.PlaceCode("2.1");
            // Only the new master is a sign at this point; Single throws otherwise.
            var master = Signs().Single();
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var data = Data(master.ObjectId);
                // The slave's parent is whatever layout element id the placed master received.
                data.Slaves.Add(new SlaveSpec { OrderIndex = 2, Code = "3.24", ElementId = "right", ParentElementId = data.LayoutElementId, Placement = "RIGHT" });
                PostGroupService.ApplyGroupInTransaction(tr, _d.Db, master.ObjectId, data, 0.5);
                tr.Commit();
            }
            // Rebuilding gives each sign a DBText label, and the tests count these labels by text.
            SignLabelService.RebuildAll(_d.Db, 1.0);
        }

        Entity[] All()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
        }

        /// <summary>
        /// Only blocks named "2.1" or "3.24" count as signs; posts, connectors and labels are left
        /// out.
        /// </summary>
        BlockReference[] Signs() => All().OfType<BlockReference>().Where(b => b.Name == "2.1" || b.Name == "3.24").ToArray();

        SignData Data(ObjectId id)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                SignDataService.TryRead(tr, id, out var data);
                return data;
            }
        }

        [Fact]
        public void Erasing_a_slave_relays_its_group_and_a_cancelled_erase_changes_nothing()
        {
            int before = All().Length;
            // A cancelled selection must leave the entity count unchanged.
            _d.Run("ERASE", "*cancel*");
            Assert.Equal(before, All().Length);

            // Erasing the slave must trigger the group update message, empty the master's slave
            // list and remove the "3.24" label.
            _d.Run("ERASE", Signs().Single(b => b.Name == "3.24").Handle.ToString());
            Assert.Contains("[RS] Стойка знаков обновлена после удаления.", _d.Output.ToString());
            var master = Signs().Single();
            Assert.Empty(Data(master.ObjectId).Slaves);
            Assert.DoesNotContain(All().OfType<DBText>(), t => t.TextString == "3.24");
        }

        [Theory]
        [InlineData("ERASE")]
        [InlineData("CUTCLIP")]
        public void Erasing_a_master_takes_its_whole_group_with_it(string command)
        {
            _d.Run(command, Signs().Single(b => b.Name == "2.1").Handle.ToString());
            // Afterwards only the axis remains: the slave, post, connectors and labels go with the
            // master, whether it is erased or cut to the clipboard.
            Assert.Equal(new[] { _axis }, All().Select(e => e.ObjectId));
        }

        [Fact]
        public void Copying_a_sign_gives_the_copy_its_own_group_and_labels_and_a_copied_axis_its_own_identity()
        {
            var master = Signs().Single(b => b.Name == "2.1");
            string group = Data(master.ObjectId).PostGroupId;
            ObjectId leader;
            using (var tr = _d.Db.TransactionManager.StartTransaction())
                leader = MeasuredStorage.CollectAllMeasuredEntities(_d.Db, tr).Single();
            // Copies the link and master 30 units up together; the output must not contain the
            // failure message quoted below.
            _d.Run("COPY", leader.Handle + " " + master.Handle, "0,0", "0,30");
            Assert.DoesNotContain("Не удалось отделить", _d.Output.ToString());
            var copy = Signs().Single(b => b.Name == "2.1" && b.ObjectId != master.ObjectId);
            // The copy gets a new group id, while the original keeps its own.
            Assert.NotEqual(group, Data(copy.ObjectId).PostGroupId);
            Assert.Equal(group, Data(master.ObjectId).PostGroupId);
            // Two "2.1" labels, one for each master.
            Assert.Equal(2, All().OfType<DBText>().Count(t => t.TextString == "2.1"));

            // Copying the axis 30 units down must leave two axes with distinct uids, and only one
            // of them main.
            _d.Run("COPY", _axis.Handle.ToString(), "0,0", "0,-30");
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var axes = AxisStorage.CollectAxisInfos(_d.Db, tr);
                Assert.Equal(2, axes.Count);
                Assert.Equal(2, axes.Select(a => a.Uid).Distinct().Count());
                Assert.Single(axes, a => a.IsMain);
            }
        }

        [Fact]
        public void Content_audit_finds_a_group_without_history_and_migrate_prepares_it()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var master = (BlockReference)tr.GetObject(Signs().Single(b => b.Name == "2.1").ObjectId, OpenMode.ForRead);
                var ext = (DBDictionary)tr.GetObject(master.ExtensionDictionary, OpenMode.ForRead);
                // Erasing the SOLREDOR_SIGN_CONTENT entry from the master's extension dictionary
                // leaves its group without content history.
                tr.GetObject(ext.GetAt("SOLREDOR_SIGN_CONTENT"), OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            Assert.Contains("без истории 1", _d.Run("RS_SIGN_CONTENT_AUDIT"));
            Assert.Contains("Подготовлено стоек: 1, ошибок: 0.", _d.Run("RS_SIGN_CONTENT_MIGRATE"));
            string again = _d.Run("RS_SIGN_CONTENT_AUDIT");
            // Only the text from the last "Проверка" onward is checked, so the count printed by
            // the first audit cannot satisfy the assertion.
            Assert.Contains("без истории 0", again.Substring(again.LastIndexOf("Проверка")));
        }
    }
}
