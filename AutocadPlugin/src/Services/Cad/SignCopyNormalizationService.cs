/*
 * Gives copied sign blocks a fresh group identity so they no longer share group ids, element ids
 * or block definitions with the signs they were copied from. NormalizeAfterCopy first erases
 * copied non-block fixtures, then reads sign data from the copied block references. It groups that
 * data by source post group and passes each group to NormalizeGroup. NormalizeGroup rewrites the
 * sign data, definitions, anchor and slave order inside the caller's transaction.
 * RebuildCopiedGroups takes master ids, such as those NormalizeAfterCopy returns, and reapplies
 * each group with the project sign scale.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutocadPlugin.Services.Cad
{
    public static class SignCopyNormalizationService
    {
        /// <summary>
        /// Pairs a block reference, opened for read, with the sign data read from it once;
        /// NormalizeGroup changes Data in place and writes it back.
        /// </summary>
        private class CopiedSign
        {
            public BlockReference Block;
            public SignData Data;
        }

        /// <summary>
        /// Returns one id per normalized group, the block that ended up as master, with duplicates
        /// removed; null arguments or no usable ids give an empty array.
        /// </summary>
        public static ObjectId[] NormalizeAfterCopy(
            Database db,
            Transaction tr,
            IEnumerable<ObjectId> copiedIds)
        {
            if (db == null || tr == null || copiedIds == null)
                return new ObjectId[0];

            // The set drops duplicate, null, invalid and erased ids. FindGroupAnchor also uses it
            // to tell copies apart from signs that stayed in place.
            HashSet<ObjectId> ids = new HashSet<ObjectId>(copiedIds.Where(IsUsableId));
            if (ids.Count == 0)
                return new ObjectId[0];

            // Fixtures are erased before the sign data is read, so only sign block references
            // reach the grouping below.
            DetachInheritedFixtures(tr, ids);
            List<CopiedSign> copiedGroups = ReadCopiedGroups(tr, ids);
            List<ObjectId> outputIds = new List<ObjectId>();

            // Signs with no post group id all fall into one group under the empty key; keys
            // compare case-insensitively.
            foreach (IGrouping<string, CopiedSign> sourceGroup in copiedGroups
                .GroupBy(x => x.Data.PostGroupId ?? "", StringComparer.OrdinalIgnoreCase))
            {
                List<CopiedSign> members = sourceGroup.ToList();
                List<CopiedSign> masters = members.Where(x => x.Data.IsMaster).ToList();
                // If the copy holds only slaves of a group, each slave becomes the master of its
                // own one-sign group. They share an uncopied master of the source group as their
                // history anchor, which may be null.
                if (masters.Count == 0)
                {
                    BlockReference firstAnchor = FindGroupAnchor(tr, db, sourceGroup.Key, ids);
                    foreach (CopiedSign member in members)
                        outputIds.Add(NormalizeGroup(
                            db, tr, member, new List<CopiedSign> { member }, firstAnchor));
                    continue;
                }

                // Every copied master starts a new group of its own, so two masters copied from
                // one group end up split, and their slaves go to the nearest master.
                Dictionary<CopiedSign, List<CopiedSign>> slavesByMaster = AssignSlaves(masters, members);
                foreach (CopiedSign master in masters)
                    outputIds.Add(NormalizeGroup(
                        db, tr, master, slavesByMaster[master], master.Block));
            }

            return outputIds
                .Where(IsUsableId)
                .Distinct()
                .ToArray();
        }

        public static void RebuildCopiedGroups(
            Database db,
            Transaction tr,
            IEnumerable<ObjectId> masterIds)
        {
            // A null list is treated as empty; ids whose data cannot be read or is not a master
            // are skipped.
            foreach (ObjectId id in (masterIds ?? new ObjectId[0]).Where(IsUsableId).Distinct())
            {
                SignData data;
                if (!SignDataService.TryRead(tr, id, out data) || data == null || !data.IsMaster)
                    continue;

                // The settings are loaded again for each master and normalized before use.
                double scale = ProjectSettingsService
                    .NormalizeSignScale(ProjectSettingsService.Load(db, tr).SignScale);
                PostGroupService.ApplyGroupInTransaction(tr, db, id, data, scale);
            }
        }

        /// <summary>
        /// Turns source into a master with a new post group id and new element ids, remaps block
        /// definitions through content history, and rewrites or erases each slave. The slaves list
        /// includes source itself: AssignSlaves puts each master first, and the no-master case
        /// passes the member alone.
        /// </summary>
        private static ObjectId NormalizeGroup(
            Database db,
            Transaction tr,
            CopiedSign source,
            List<CopiedSign> slaves,
            BlockReference anchorBlock)
        {
            bool sourceIsMaster = source.Data.IsMaster;
            // Maps each old element id to the first sign carrying it; signs with blank ids get no
            // entry, and later duplicates are ignored.
            Dictionary<string, CopiedSign> byElementId = slaves
                .Where(x => !string.IsNullOrWhiteSpace(x.Data.LayoutElementId))
                .GroupBy(x => x.Data.LayoutElementId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            // A blank master id is keyed as "master" so the source still receives a new element
            // id.
            string masterElement = source.Data.LayoutElementId;
            if (string.IsNullOrWhiteSpace(masterElement))
                masterElement = "master";
            if (!byElementId.ContainsKey(masterElement))
                byElementId[masterElement] = source;

            // Each old element id gets a fresh one; for example, old ids A (master) and B map to
            // two new ids, and the whole rewrite below reads through this map.
            Dictionary<string, string> newElementIds = byElementId.Keys.ToDictionary(
                key => key,
                key => AutocadPlugin.Domain.SignLayoutRules.NewElementId(),
                StringComparer.OrdinalIgnoreCase);
            string newPostGroup = Guid.NewGuid().ToString("N");
            Dictionary<string, ObjectId> blockByElement = byElementId.ToDictionary(
                x => x.Key, x => x.Value.Block.BlockTableRecord, StringComparer.OrdinalIgnoreCase);
            // The history comes from the uncopied anchor when one was found, and from the source
            // block otherwise.
            SignContentHistoryService history = anchorBlock == null
                ? SignContentHistoryService.Open(tr, source.Block)
                : SignContentHistoryService.Open(tr, anchorBlock);
            // An uninitialized history is first seeded with the current old-id-to-definition
            // pairs, so that the remap has entries to work from.
            if (!history.IsInitialized)
                foreach (KeyValuePair<string, ObjectId> pair in blockByElement)
                    history.Seed(pair.Key, pair.Value);

            // The result is looked up below by new element ids to assign a definition to the
            // master and to each slave.
            Dictionary<string, ObjectId> allocated = history.RemapElements(
                source.Block, newElementIds, blockByElement);

            HideInheritedFixtures(tr, source.Block);
            if (!source.Block.IsWriteEnabled) source.Block.UpgradeOpen();
            SignData target = source.Data;
            target.PostGroupId = newPostGroup;
            target.IsMaster = true;
            target.LayoutElementId = newElementIds[masterElement];
            target.LayoutParentElementId = "";
            target.LayoutPlacement = "ROOT";
            // A spec is kept only if its element was copied and is not the master. A group plate,
            // or a spec whose parent was not copied, is reparented to the master's new id.
            target.Slaves = (target.Slaves ?? new List<SlaveSpec>())
                .Where(x => x != null && byElementId.ContainsKey(x.ElementId) && !string.Equals(x.ElementId, masterElement, StringComparison.OrdinalIgnoreCase))
                .Select(x => new SlaveSpec
                {
                    OrderIndex = x.OrderIndex,
                    Code = x.Code,
                    Size = x.Size,
                    ShieldSize = x.ShieldSize,
                    ElementId = newElementIds[x.ElementId],
                    ParentElementId = AutocadPlugin.Domain.SignLayoutRules.IsGroupPlate(x) ? target.LayoutElementId
                        : newElementIds.ContainsKey(x.ParentElementId ?? "") ? newElementIds[x.ParentElementId] : target.LayoutElementId,
                    Placement = x.Placement
                }).ToList();
            // A slave promoted to master keeps no slave specs.
            if (!sourceIsMaster)
                target.Slaves.Clear();
            AutocadPlugin.Domain.SignLayoutRules.Normalize(target);
            // The origin is computed after Normalize so that it uses the final layout of the
            // target data.
            Point3d groupOrigin = ComputeGroupOrigin(tr, db, source.Block, target, allocated);
            target.HasLayoutAnchor = true;
            target.LayoutAnchorX = groupOrigin.X;
            target.LayoutAnchorY = groupOrigin.Y;
            target.LayoutAnchorZ = groupOrigin.Z;

            ObjectId masterDefinition;
            // When no definition was allocated, the block keeps its current definition.
            if (allocated.TryGetValue(target.LayoutElementId, out masterDefinition))
                source.Block.BlockTableRecord = masterDefinition;
            SignDataService.Write(tr, source.Block, target);

            // The source is skipped here because it has already been written as the master.
            foreach (CopiedSign slave in slaves.Where(x => x.Block.ObjectId != source.Block.ObjectId))
            {
                string newElementId;
                // Slaves whose element id has no mapping are left exactly as they were.
                if (!newElementIds.TryGetValue(slave.Data.LayoutElementId ?? "", out newElementId))
                    continue;
                SlaveSpec spec = target.Slaves.FirstOrDefault(x =>
                    string.Equals(x.ElementId, newElementId, StringComparison.OrdinalIgnoreCase));
                if (spec == null)
                {
                    // A copy may carry along faces of another master. An element belongs to one face
                    // only, so it cannot keep the old group id, or the old group would read it as a
                    // master with history but no slaves.
                    tr.GetObject(slave.Block.ObjectId, OpenMode.ForWrite).Erase(true);
                    continue;
                }

                // The block was opened for read in ReadCopiedGroups, so it must be upgraded before
                // its definition can change.
                slave.Block.UpgradeOpen();
                slave.Data.PostGroupId = newPostGroup;
                slave.Data.IsMaster = false;
                slave.Data.LayoutElementId = spec.ElementId;
                slave.Data.LayoutParentElementId = spec.ParentElementId;
                slave.Data.LayoutPlacement = spec.Placement;
                slave.Data.Slaves = new List<SlaveSpec>();
                ObjectId slaveDefinition;
                if (allocated.TryGetValue(spec.ElementId, out slaveDefinition))
                    slave.Block.BlockTableRecord = slaveDefinition;
                SignDataService.Write(tr, slave.Block, slave.Data);
                PostGroupService.SetSlaveOrderForBlock(tr, slave.Block, spec.OrderIndex);
            }

            return source.Block.ObjectId;
        }

        /// <summary>
        /// Works back from the block's position to the group origin by subtracting the element's
        /// plan offset, rotated by the block's rotation. Example: position (100,50), rotation 90°,
        /// offset (10,0): xAxis is (0,1), so the origin is (100,40).
        /// </summary>
        private static Point3d ComputeGroupOrigin(
            Transaction tr,
            Database db,
            BlockReference block,
            SignData data,
            IDictionary<string, ObjectId> blockByElement)
        {
            if (block == null || data == null)
                return Point3d.Origin;

            try
            {
                ObjectId definition;
                if (!blockByElement.TryGetValue(data.LayoutElementId ?? "", out definition)
                    || definition.IsNull)
                {
                    definition = block.BlockTableRecord;
                }

                // Only the X scale is used; a zero or near-zero value falls back to 1.
                double scale = Math.Abs(block.ScaleFactors.X);
                if (scale <= Tolerance.Global.EqualPoint)
                    scale = 1.0;
                var plan =
                    SignLayoutGeometryService.BuildPlan(tr, db, definition, data, scale, blockByElement);
                SignLayoutPlanItem item = plan.Find(data.LayoutElementId);
                // If the element is missing from the plan, or any step throws, the block position
                // itself serves as the origin.
                if (item == null)
                    return block.Position;

                double rotation = block.Rotation;
                Vector3d xAxis = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0.0);
                Vector3d yAxis = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0.0);
                return block.Position - xAxis * item.X - yAxis * item.Y;
            }
            catch
            {
                return block.Position;
            }
        }

        /// <summary>
        /// Each master's list starts with itself. Each non-master joins the master at the smallest
        /// distance; a tie goes to the earlier master, because OrderBy is stable.
        /// </summary>
        private static Dictionary<CopiedSign, List<CopiedSign>> AssignSlaves(
            List<CopiedSign> masters,
            List<CopiedSign> members)
        {
            Dictionary<CopiedSign, List<CopiedSign>> result = masters.ToDictionary(x => x, x => new List<CopiedSign> { x });
            foreach (CopiedSign member in members.Where(x => !x.Data.IsMaster))
            {
                CopiedSign nearest = masters
                    .OrderBy(x => x.Block.Position.DistanceTo(member.Block.Position))
                    .First();
                result[nearest].Add(member);
            }
            return result;
        }

        /// <summary>
        /// Returns the first master block of the source group that was not part of the copy, or
        /// null when there is none.
        /// </summary>
        private static BlockReference FindGroupAnchor(
            Transaction tr,
            Database db,
            string postGroupId,
            HashSet<ObjectId> copiedIds)
        {
            return PostGroupService.FindGroupBlocks(tr, db, postGroupId)
                .Values
                .FirstOrDefault(b =>
                {
                    SignData data;
                    return !copiedIds.Contains(b.ObjectId)
                        && SignDataService.TryRead(tr, b.ObjectId, out data)
                        && data.IsMaster;
                });
        }

        private static List<CopiedSign> ReadCopiedGroups(
            Transaction tr,
            HashSet<ObjectId> ids)
        {
            List<CopiedSign> result = new List<CopiedSign>();
            foreach (ObjectId id in ids)
            {
                // Erased ids, non-block entities and blocks without readable sign data are skipped
                // without being reported.
                if (id.IsErased) continue;
                var block = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                SignData data;
                if (block != null && SignDataService.TryRead(tr, id, out data) && data != null)
                    result.Add(new CopiedSign { Block = block, Data = data });
            }
            return result;
        }

        /// <summary>
        /// Erases each copied non-block entity whose extension dictionary holds any of the four
        /// keys; block references are never erased here.
        /// </summary>
        private static void DetachInheritedFixtures(Transaction tr, HashSet<ObjectId> ids)
        {
            foreach (ObjectId id in ids)
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (entity == null || entity is BlockReference)
                    continue;
                if (entity.ExtensionDictionary.IsNull)
                    continue;

                var dict = tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (dict == null)
                    continue;
                if (dict.Contains("SOLREDOR_SIGN_CONNECTOR")
                    || dict.Contains("SOLREDOR_POST_GRAPHIC")
                    || dict.Contains("SIGN_LABELS")
                    || dict.Contains("SOLREDOR_TRAFFIC_MARKER"))
                {
                    tr.GetObject(id, OpenMode.ForWrite).Erase(true);
                }
            }
        }

        /// <summary>
        /// Empties the data of two xrecords on the source block but leaves their keys in the
        /// dictionary.
        /// </summary>
        private static void HideInheritedFixtures(Transaction tr, BlockReference block)
        {
            if (block == null || block.ExtensionDictionary.IsNull)
                return;

            DBDictionary dict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
            foreach (string key in new[] { "SOLREDOR_SIGN_CONNECTORS", "SOLREDOR_TRAFFIC_MARKER_OWNER" })
            {
                if (!dict.Contains(key))
                    continue;
                Xrecord record = tr.GetObject(dict.GetAt(key), OpenMode.ForWrite) as Xrecord;
                if (record != null)
                    record.Data = new ResultBuffer();
            }
        }

        private static bool IsUsableId(ObjectId id)
        {
            return !id.IsNull && id.IsValid && !id.IsErased;
        }
    }
}
