/*
 * Checks how a post group of sign blocks is built and rebuilt around a master sign. The
 * constructor places a "2.1" master at (50,20). It then applies a group at scale 0.5 with one
 * slave to the master's right and one plate below it, and every test starts from that layout.
 * Apply runs ApplyGroupInTransaction in its own committed transaction, and Master reads the
 * master's stored SignData back. Group returns the group's blocks keyed by order index, plus the
 * entities recognised as post graphics. Tests edit the data read back, or change the scale, then
 * reapply it to drive removals, redraws and rescaling.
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
    public class PostGroupTests
    {
        readonly Drawing _d = new Drawing();
        readonly ObjectId _master;

        public PostGroupTests()
        {
            _master = _d.AddSignBlock("2.1", 50, 20);
            // The master is layout element "m" at ROOT and takes order index 1. Slaves 2 and 3
            // both hang off "m", one at RIGHT and one BELOW.
            Apply(new SignData
            {
                Code = "2.1", IsMaster = true, PostCount = 1, LayoutElementId = "m", LayoutPlacement = "ROOT",
                Slaves = new List<SlaveSpec>
                {
                    new SlaveSpec { OrderIndex = 2, Code = "3.24", ElementId = "right", ParentElementId = "m", Placement = "RIGHT" },
                    new SlaveSpec { OrderIndex = 3, Code = "7.1.1", ElementId = "plate", ParentElementId = "m", Placement = "BELOW" }
                }
            }, 0.5);
        }

        void Apply(SignData data, double scale)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                // Committing makes each application visible to the separate transactions that the
                // read helpers open afterwards.
                PostGroupService.ApplyGroupInTransaction(tr, _d.Db, _master, data, scale);
                tr.Commit();
            }
        }

        SignData Master()
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                SignDataService.TryRead(tr, _master, out var data);
                return data;
            }
        }

        Dictionary<int, BlockReference> Group(out List<Entity> posts)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                posts = new List<Entity>();
                // Scans the current space and keeps every entity that TryGetPostGroup accepts as
                // post graphics.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead))
                    if (SignPostGraphicsService.TryGetPostGroup(tr, (Entity)tr.GetObject(id, OpenMode.ForRead), out _, out _))
                        posts.Add((Entity)tr.GetObject(id, OpenMode.ForRead));
                // The PostGroupId stored in the master's data selects the blocks, and the
                // dictionary is keyed by their order index.
                return PostGroupService.FindGroupBlocks(tr, _d.Db, Master().PostGroupId).ToDictionary(p => p.Key, p => p.Value);
            }
        }

        [Fact]
        public void Group_is_laid_out_around_the_master_with_connectors_and_post()
        {
            var group = Group(out var posts);
            Assert.Equal(new[] { 1, 2, 3 }, group.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "2.1", "3.24", "7.1.1" }, group.OrderBy(p => p.Key).Select(p => p.Value.Name));
            // RIGHT keeps the slave on the master's row (equal Y). BELOW keeps the plate in the
            // master's column (equal X) and lower.
            Assert.Equal(group[1].Position.Y, group[2].Position.Y, 6);
            Assert.True(group[2].Position.X > group[1].Position.X && group[3].Position.Y < group[1].Position.Y);
            Assert.Equal(group[1].Position.X, group[3].Position.X, 6);
            // PostCount = 1 gives exactly one post entity.
            Assert.Single(posts);
            // The master's LIST output shows each layout link as kind|parent|child.
            string listed = _d.Run("LIST", _master.Handle.ToString());
            Assert.Contains("ROW|m|right", listed);
            Assert.Contains("PLATE|m|plate", listed);
        }

        /// <summary>The connector polylines (those carrying the connector record), erased first when asked.</summary>
        List<ObjectId> Connectors(bool erase = false)
        {
            using (var tr = _d.Db.TransactionManager.StartTransaction())
            {
                var found = new List<ObjectId>();
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(_d.Db.CurrentSpaceId, OpenMode.ForRead))
                {
                    var line = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    // Connectors are recognised only by a SOLREDOR_SIGN_CONNECTOR entry in the
                    // polyline's extension dictionary; other entities are skipped.
                    if (line == null || line.ExtensionDictionary.IsNull || !((DBDictionary)tr.GetObject(line.ExtensionDictionary, OpenMode.ForRead)).Contains("SOLREDOR_SIGN_CONNECTOR")) continue;
                    found.Add(id);
                    if (erase) tr.GetObject(id, OpenMode.ForWrite).Erase();
                }
                // The commit is what makes the requested erasures take effect.
                tr.Commit();
                return found;
            }
        }

        [Fact]
        public void A_connector_the_user_erased_is_drawn_again_or_dropped_when_no_longer_needed()
        {
            var erased = Connectors(true);
            // One connector per slave.
            Assert.Equal(2, erased.Count);
            Apply(Master(), 0.5);
            var redrawn = Connectors();
            // Reapplying the unchanged data draws both connectors again. None of the new ids match
            // the erased ones, so they are new entities.
            Assert.Equal(2, redrawn.Count);
            Assert.Empty(redrawn.Intersect(erased));

            // Connectors are erased again and the "right" slave is removed before reapplying, so
            // its block and its ROW link must both disappear.
            Connectors(true);
            var data = Master();
            data.Slaves.RemoveAll(s => s.ElementId == "right");
            Apply(data, 0.5);
            Assert.Equal(new[] { "2.1", "7.1.1" }, Group(out _).OrderBy(p => p.Key).Select(p => p.Value.Name));
            Assert.DoesNotContain("ROW|m|right", _d.Run("LIST", _master.Handle.ToString()));
        }

        [Fact]
        public void Removing_a_slave_erases_its_block_and_a_new_scale_moves_and_rescales()
        {
            // Vertical drop from master to plate at scale 0.5; each Group call opens its own
            // transaction.
            double gap = Group(out _)[1].Position.Y - Group(out _)[3].Position.Y;
            var data = Master();
            data.Slaves.RemoveAll(s => s.ElementId == "right");
            Apply(data, 0.5);
            var left = Group(out _);
            Assert.Equal(new[] { "2.1", "7.1.1" }, left.OrderBy(p => p.Key).Select(p => p.Value.Name));

            // After the removal the plate is expected at order index 2. Doubling the scale from
            // 0.5 to 1.0 sets its scale factor to 1.0 and doubles its drop below the master, so a
            // gap g becomes 2g.
            Apply(Master(), 1.0);
            var group = Group(out _);
            Assert.Equal(1.0, group[2].ScaleFactors.X);
            Assert.Equal(2 * gap, group[1].Position.Y - group[2].Position.Y, 6);
        }
    }
}
