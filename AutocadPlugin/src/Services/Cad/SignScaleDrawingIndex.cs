/*
 * Scans a drawing's model space once, inside the caller's transaction, and caches three lookups:
 * marker entities by their callout block, sign data by block reference, and post-group members by
 * order index. Later queries read these caches instead of walking the drawing again, so the index
 * reflects the drawing as it was at Load unless callers update the slot map through RegisterSlot
 * or SetBlockReferencesByGroup. The two plan classes hold per-element layout values keyed
 * case-insensitively by element id.
 */
using System;
using System.Collections.Generic;
using AutocadPlugin.Domain;
using Autodesk.AutoCAD.DatabaseServices;
using StationingPlugin;

namespace AutocadPlugin.Services.Cad
{
    public sealed class SignScaleDrawingIndex
    {
        // Post group ids are matched case-insensitively.
        private readonly Dictionary<string, Dictionary<int, ObjectId>> postGroupSlaves
            = new Dictionary<string, Dictionary<int, ObjectId>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a callout block id to the model-space entity whose measured data names that block;
        /// if two entities name the same block, the one scanned last wins.
        /// </summary>
        private readonly Dictionary<ObjectId, ObjectId> calloutByBlock = new Dictionary<ObjectId, ObjectId>();
        /// <summary>
        /// Holds sign data for each block reference where SignDataService.TryRead succeeded during
        /// Load.
        /// </summary>
        private readonly Dictionary<ObjectId, SignData> availableSigns = new Dictionary<ObjectId, SignData>();
        /// <summary>
        /// Per group and order, lists every entity TryGetPostGroup reported, so one order can hold
        /// several ids, unlike the single-id slot map above.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, List<ObjectId>>> postGroupCalloutChildren
            = new Dictionary<string, Dictionary<int, List<ObjectId>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Instances come only from Load.
        /// </summary>
        private SignScaleDrawingIndex()
        {
        }

        internal static SignScaleDrawingIndex Load(Transaction tx, Database db)
        {
            var index = new SignScaleDrawingIndex();
            // A null transaction or database yields an empty index, so every query then returns
            // empty results or ObjectId.Null.
            if (tx == null || db == null) return index;

            var blockTable = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tx.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId entityId in modelSpace)
            {
                if (entityId.IsNull || !entityId.IsValid || entityId.IsErased) continue;

                Entity entity;
                // An entity that fails to open is skipped so one bad object does not abort the
                // whole scan.
                try
                {
                    entity = tx.GetObject(entityId, OpenMode.ForRead, false) as Entity;
                }
                catch
                {
                    continue;
                }

                if (entity == null || entity.IsErased) continue;

                // Station markers: map the callout block to the marker entity.
                MeasuredRef measuredRef;
                if (MeasuredStorage.TryReadMeasured(entityId, tx, out measuredRef)
                    && measuredRef != null
                    && !measuredRef.CalloutBlockId.IsNull
                    && measuredRef.CalloutBlockId.IsValid
                    && !measuredRef.CalloutBlockId.IsErased)
                {
                    index.calloutByBlock[measuredRef.CalloutBlockId] = entityId;
                }

                string cachedPostGroupId;
                int cachedOrder;
                if (SignPostGraphicsService.TryGetPostGroup(tx, entity, out cachedPostGroupId, out cachedOrder))
                {
                    index.CacheCalloutChild(cachedPostGroupId, cachedOrder, entityId);
                }

                var br = entity as BlockReference;
                SignData cachedSign;
                if (br != null && SignDataService.TryRead(tx, entityId, out cachedSign) && cachedSign != null)
                {
                    index.availableSigns[entityId] = cachedSign;

                    if (!string.IsNullOrWhiteSpace(cachedSign.PostGroupId))
                    {
                        // Masters always take slot 1; a slave without a stored order gets 0, which
                        // the check below drops. For example, a slave with order 3 fills slot 3,
                        // and one with no order is not registered.
                        int orderIndex = cachedSign.IsMaster
                            ? 1
                            : PostGroupService.GetSlaveOrderForBlock(tx, br) ?? 0;
                        if (orderIndex >= 1)
                        {
                            index.RegisterSlot(cachedSign.PostGroupId, orderIndex, entityId);
                        }
                    }
                }
            }

            return index;
        }

        internal IEnumerable<KeyValuePair<ObjectId, SignData>> GetSignData()
        {
            // Returns the cached dictionary itself rather than a copy.
            return availableSigns;
        }

        internal Dictionary<int, BlockReference> GetBlockReferencesByGroup(Transaction tx, string postGroupId)
        {
            var result = new Dictionary<int, BlockReference>();
            if (tx == null || string.IsNullOrWhiteSpace(postGroupId)) return result;

            Dictionary<int, ObjectId> slaves;
            // The id is trimmed here as in RegisterSlot, so " A1" and "a1" reach the same group.
            if (!postGroupSlaves.TryGetValue(postGroupId.Trim(), out slaves)) return result;

            foreach (var kv in slaves)
            {
                // Ids erased since Load, or that fail to open, are skipped, so the result can hold
                // fewer entries than the group has slots.
                if (kv.Value.IsNull || !kv.Value.IsValid || kv.Value.IsErased) continue;
                try
                {
                    var br = tx.GetObject(kv.Value, OpenMode.ForRead, false) as BlockReference;
                    if (br != null && !br.IsErased) result[kv.Key] = br;
                }
                catch
                {
                }
            }

            return result;
        }

        internal ObjectId GetEntityForCallout(ObjectId calloutBlockId)
        {
            ObjectId child;
            if (!calloutByBlock.TryGetValue(calloutBlockId, out child)) return ObjectId.Null;
            return child;
        }

        internal Dictionary<int, List<ObjectId>> GetEntityIdsByGroup(string postGroupId)
        {
            var result = new Dictionary<int, List<ObjectId>>();
            if (string.IsNullOrWhiteSpace(postGroupId)) return result;

            Dictionary<int, List<ObjectId>> map;
            if (!postGroupCalloutChildren.TryGetValue(postGroupId.Trim(), out map)) return result;

            foreach (var kv in map)
            {
                // Each list is copied so callers can change the result without altering the cache.
                result[kv.Key] = new List<ObjectId>(kv.Value);
            }

            return result;
        }

        internal void RegisterSlot(string postGroupId, int order, ObjectId blockId)
        {
            // Orders below 1 are ignored because slot numbering starts at 1 with the master.
            if (string.IsNullOrWhiteSpace(postGroupId) || order < 1 || blockId.IsNull) return;

            Dictionary<int, ObjectId> slaves;
            if (!postGroupSlaves.TryGetValue(postGroupId.Trim(), out slaves))
            {
                slaves = new Dictionary<int, ObjectId>();
                postGroupSlaves[postGroupId.Trim()] = slaves;
            }

            // A later registration for the same group and order replaces the earlier block.
            slaves[order] = blockId;
        }

        internal void SetBlockReferencesByGroup(string postGroupId, IDictionary<int, BlockReference> slaves)
        {
            if (string.IsNullOrWhiteSpace(postGroupId)) return;
            var map = new Dictionary<int, ObjectId>();
            // Replaces the group's whole slot map instead of merging, and reads ObjectId from each
            // value, so the dictionary and its values must be non-null.
            foreach (var kv in slaves) map[kv.Key] = kv.Value.ObjectId;
            postGroupSlaves[postGroupId.Trim()] = map;
        }

        private void CacheCalloutChild(string postGroupId, int order, ObjectId blockId)
        {
            // Unlike RegisterSlot, any order is accepted here, including zero or negative values.
            if (string.IsNullOrWhiteSpace(postGroupId) || blockId.IsNull) return;
            Dictionary<int, List<ObjectId>> byOrder;
            if (!postGroupCalloutChildren.TryGetValue(postGroupId.Trim(), out byOrder))
            {
                byOrder = new Dictionary<int, List<ObjectId>>();
                postGroupCalloutChildren[postGroupId.Trim()] = byOrder;
            }
            List<ObjectId> ids;
            if (!byOrder.TryGetValue(order, out ids)) { ids = new List<ObjectId>(); byOrder[order] = ids; }
            ids.Add(blockId);
        }

    }

    public sealed class SignLayoutPlan
    {
        /// <summary>
        /// Lookups ignore case, but Find does not trim the id, so surrounding spaces cause a miss.
        /// </summary>
        public readonly Dictionary<string, SignLayoutPlanItem> Items = new Dictionary<string, SignLayoutPlanItem>(StringComparer.OrdinalIgnoreCase);

        public SignLayoutPlanItem Find(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId)) return null;
            SignLayoutPlanItem item;
            return Items.TryGetValue(elementId, out item) ? item : null;
        }
    }

    public sealed class SignLayoutPlanItem
    {
        public string ElementId;
        public string ParentElementId;
        public string Placement;
        public string Code;
        public int OrderIndex;
        public bool IsMaster;
        public bool IsPlate;
        public bool IsReverse;
        public double Width;
        public double Height;
        public double X;
        public double Y;
        public bool CodeLabelOnLeft;
        public SignCodeLabelPlacement CodeLabelPlacement;
        public ObjectId BlockDefinitionId;
    }
}
