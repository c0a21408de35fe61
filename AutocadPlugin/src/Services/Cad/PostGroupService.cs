using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// A post group: the master sign block and its slaves (further signs and plates), laid out by
    /// SignLayoutGeometryService around the master's layout anchor. Each block's slot in the group (master 1,
    /// slaves from 2) is kept on the block, apart from SignData, in the extension-dictionary Xrecord
    /// SOLREDOR_POST_ORDER.
    /// </summary>
    public static class PostGroupService
    {
        private const string OrderKey = "SOLREDOR_POST_ORDER";

        public static int? GetSlaveOrderForBlock(Transaction tr, BlockReference br)
        {
            TypedValue[] values = XrecordStore.Read(tr, br, OrderKey);
            return values == null || values.Length == 0 ? (int?)null : Convert.ToInt32(values[0].Value);
        }

        public static void SetSlaveOrderForBlock(Transaction tr, BlockReference br, int order)
        {
            XrecordStore.Write(tr, br, OrderKey, new TypedValue((int)DxfCode.Int32, order));
        }

        /// <summary>The live blocks of a group by their slot: the master at 1, slaves at their stored order.</summary>
        public static IDictionary<int, BlockReference> FindGroupBlocks(Transaction tr, Database db, string postGroupId)
        {
            var result = new Dictionary<int, BlockReference>();
            if (tr == null || db == null || string.IsNullOrWhiteSpace(postGroupId)) return result;
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                SignData data;
                if (id.IsErased || !SignDataService.TryRead(tr, id, out data)
                    || !string.Equals((data.PostGroupId ?? "").Trim(), postGroupId.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                int order = data.IsMaster ? 1 : GetSlaveOrderForBlock(tr, br) ?? 0;
                if (order >= 1) result[order] = br;
            }
            return result;
        }

        /// <summary>
        /// Lays the group out from the master's anchor, rotation and the sign scale: creates, moves, rescales or
        /// erases the slave blocks so that they match <paramref name="masterData"/>.Slaves, writes their SignData
        /// and order, keeps <paramref name="index"/> current, redraws the connectors and post lines and updates
        /// the traffic marker. <paramref name="touchedIds"/>, when given, receives the group's block ids.
        /// </summary>
        public static void ApplyGroupInTransaction(
            Transaction tr,
            Database db,
            ObjectId masterId,
            SignData masterData,
            double scale,
            IDictionary<string, ObjectId> resolvedDefinitions = null,
            SignScaleDrawingIndex index = null,
            ICollection<ObjectId> touchedIds = null)
        {
            if (tr == null || db == null || masterData == null || masterId.IsNull || masterId.IsErased) return;
            var master = tr.GetObject(masterId, OpenMode.ForWrite) as BlockReference;
            if (master == null) return;

            masterData.IsMaster = true;
            if (string.IsNullOrWhiteSpace(masterData.PostGroupId)) masterData.PostGroupId = Guid.NewGuid().ToString("N");
            // Normalizing a master also gives it an element id when it has none.
            SignLayoutRules.Normalize(masterData);
            if (!masterData.HasLayoutAnchor)
            {
                masterData.HasLayoutAnchor = true;
                masterData.LayoutAnchorX = master.Position.X;
                masterData.LayoutAnchorY = master.Position.Y;
                masterData.LayoutAnchorZ = master.Position.Z;
            }

            var anchor = new Point3d(masterData.LayoutAnchorX, masterData.LayoutAnchorY, masterData.LayoutAnchorZ);
            SignLayoutPlan plan = SignLayoutGeometryService.BuildPlan(tr, db, master.BlockTableRecord, masterData, scale, resolvedDefinitions);
            double rotation = master.Rotation;

            Place(master, plan.Find(masterData.LayoutElementId), anchor, rotation, scale);
            SignDataService.Write(tr, master, masterData);

            // Existing slave blocks are matched to the slave list by element id; the rest are erased.
            IDictionary<int, BlockReference> existing = index?.GetBlockReferencesByGroup(tr, masterData.PostGroupId)
                ?? FindGroupBlocks(tr, db, masterData.PostGroupId);
            var byElement = new Dictionary<string, BlockReference>(StringComparer.OrdinalIgnoreCase);
            foreach (BlockReference block in existing.Values.Where(b => b.ObjectId != masterId))
            {
                SignData data;
                if (SignDataService.TryRead(tr, block.ObjectId, out data) && !string.IsNullOrWhiteSpace(data.LayoutElementId)
                    && !byElement.ContainsKey(data.LayoutElementId) && masterData.Slaves.Any(s => string.Equals(s.ElementId, data.LayoutElementId, StringComparison.OrdinalIgnoreCase)))
                    byElement[data.LayoutElementId] = block;
                else
                    ((BlockReference)tr.GetObject(block.ObjectId, OpenMode.ForWrite)).Erase();
            }

            var groupBlocks = new Dictionary<int, BlockReference> { [1] = master };
            var space = (BlockTableRecord)tr.GetObject(master.OwnerId, OpenMode.ForWrite);
            foreach (SlaveSpec slave in masterData.Slaves.OrderBy(s => s.OrderIndex))
            {
                SignLayoutPlanItem item = plan.Find(slave.ElementId);
                BlockReference block;
                byElement.TryGetValue(slave.ElementId ?? "", out block);
                // Without a definition map an existing element keeps the definition its block uses (its own copy).
                ObjectId definitionId = item != null && !item.BlockDefinitionId.IsNull && (resolvedDefinitions != null || block == null)
                    ? item.BlockDefinitionId : block?.BlockTableRecord ?? ObjectId.Null;
                if (item == null || definitionId.IsNull)
                {
                    if (block != null) ((BlockReference)tr.GetObject(block.ObjectId, OpenMode.ForWrite)).Erase();
                    continue;
                }

                if (block == null)
                {
                    block = new BlockReference(anchor, definitionId) { Layer = LayerService.LAYER_SIGNS };
                    space.AppendEntity(block);
                    tr.AddNewlyCreatedDBObject(block, true);
                }
                else
                {
                    block = (BlockReference)tr.GetObject(block.ObjectId, OpenMode.ForWrite);
                    if (block.BlockTableRecord != definitionId) block.BlockTableRecord = definitionId;
                }

                Place(block, item, anchor, rotation, scale);
                SignDataService.Write(tr, block, SlaveData(masterData, slave));
                SetSlaveOrderForBlock(tr, block, slave.OrderIndex);
                groupBlocks[slave.OrderIndex] = block;
            }

            index?.SetBlockReferencesByGroup(masterData.PostGroupId, groupBlocks);
            if (touchedIds != null)
                foreach (BlockReference block in groupBlocks.Values) touchedIds.Add(block.ObjectId);

            SignConnectorGraphicsService.RefreshInTransaction(tr, db, master, masterData, groupBlocks, plan);
            SignPostGraphicsService.DrawPosts(tr, db, master, masterData, plan);
            SignTrafficMarkerService.UpdateForSign(db, masterId);
        }

        /// <summary>
        /// Erases a whole group: its blocks, connectors, post lines, the master's leader and its traffic marker.
        /// The labels of the erased signs go with the next label rebuild.
        /// </summary>
        internal static void EraseGroupInTransaction(Transaction tr, Database db, ObjectId masterId)
        {
            SignData data;
            if (SignDataService.TryRead(tr, masterId, out data))
                EraseGroupInTransaction(tr, db, (BlockReference)tr.GetObject(masterId, OpenMode.ForWrite), data.PostGroupId);
        }

        /// <summary>The same for a master that may already be erased, given its group id.</summary>
        internal static void EraseGroupInTransaction(Transaction tr, Database db, BlockReference master, string postGroupId)
        {
            if (string.IsNullOrWhiteSpace(postGroupId)) return;
            SignConnectorGraphicsService.EraseForMasterInTransaction(tr, db, master);
            SignPostGraphicsService.CollectPosts(tr, (BlockTableRecord)tr.GetObject(master.OwnerId, OpenMode.ForRead), postGroupId, 0);
            foreach (ObjectId leaderId in StationingPlugin.MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                StationingPlugin.MeasuredRef measured;
                if (!StationingPlugin.MeasuredStorage.TryReadMeasured(leaderId, tr, out measured) || measured.CalloutBlockId != master.ObjectId) continue;
                SignTrafficMarkerService.ClearMarkerById(tr, leaderId);
                tr.GetObject(leaderId, OpenMode.ForWrite).Erase();
            }
            foreach (BlockReference block in FindGroupBlocks(tr, db, postGroupId).Values)
                tr.GetObject(block.ObjectId, OpenMode.ForWrite).Erase();
            if (!master.IsErased) tr.GetObject(master.ObjectId, OpenMode.ForWrite).Erase();
        }

        /// <summary>The world point of a plan position: the anchor plus the plan offset turned by the master's rotation.</summary>
        internal static Point3d ToWorld(Point3d anchor, double rotation, double x, double y)
        {
            var xAxis = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0.0);
            var yAxis = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0.0);
            return anchor + xAxis * x + yAxis * y;
        }

        private static void Place(BlockReference block, SignLayoutPlanItem item, Point3d anchor, double rotation, double scale)
        {
            block.Position = item == null ? anchor : ToWorld(anchor, rotation, item.X, item.Y);
            block.Rotation = rotation;
            block.ScaleFactors = new Scale3d(scale, scale, scale);
        }

        private static SignData SlaveData(SignData master, SlaveSpec slave)
        {
            return new SignData
            {
                Code = slave.Code,
                Size = slave.Size,
                ShieldSize = slave.ShieldSize,
                PostGroupId = master.PostGroupId,
                IsMaster = false,
                LayoutElementId = slave.ElementId,
                LayoutParentElementId = slave.ParentElementId,
                LayoutPlacement = slave.Placement,
                PicketValue = master.PicketValue,
                PicketText = master.PicketText,
                Side = master.Side,
                AxisHandle = master.AxisHandle,
                AxisName = master.AxisName,
                AxisUid = master.AxisUid,
                AxisKind = master.AxisKind,
                Slaves = new List<SlaveSpec>()
            };
        }
    }
}
