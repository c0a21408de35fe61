/*
 * Finds composite sign blocks affected by changed drawing objects, moves them back onto their
 * leader polylines, and removes traffic markers tied to axes being deleted.
 * RefreshForChangedObjects first maps each changed id to owner blocks inside one read transaction.
 * A marked block maps to itself, an axis maps through the uid and handle keys of it and its child
 * axes, and any other polyline maps to the blocks that use it as their leader. Each collected
 * block then goes through PlaceMarkerBlock, which reads the block and leader, builds an
 * AxisContext from stored data plus a live axis preview, and rewrites position, definition,
 * rotation, scale and labels. These steps run in separate transactions and pass plain values
 * between them, and the nested classes carry that data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StationingPlugin;
namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Автовставка составного блока в координаты главной оси из логического JSON маппинга.
    /// </summary>
    public static partial class CompositeBlockPlacementService
    {

        /// <summary>
        /// Обновляет только те составные блоки, которые связаны с переданными объектами:
        /// сам блок, его ось или линию оси.
        /// </summary>
        public static int RefreshForChangedObjects(Database db, ObjectId[] changedIds)
        {
            // A null database or an empty id list updates nothing and reports zero blocks.
            if (db == null || changedIds == null || changedIds.Length == 0)
                return 0;

            // Blocks to update are collected first and placed afterwards, so collection can share
            // one read transaction while each placement opens its own.
            var targets = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in changedIds)
                {
                    // Stale ids are skipped here rather than left to fail inside GetObject.
                    if (id.IsNull || !id.IsValid || id.IsErased)
                        continue;

                    // A changed id that resolves to a marked owner block queues that block and
                    // skips the axis and polyline checks, so a block is never also searched for as
                    // a leader.
                    if (TryFindMarkedBlock(tr, db, id, out var owner, out _) && owner != null)
                    {
                        AddUniqueObjectId(targets, owner.ObjectId);
                        continue;
                    }

                    // Passing false for openErased means an erased entity is not opened.
                    // Non-polyline ids that are not marked blocks add nothing.
                    var poly = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                    // An axis polyline is matched by axis keys, not by leader identity, so every
                    // block bound to the axis or its child axes is refreshed.
                    if (poly != null && AxisStorage.IsAxis(id, tr))
                    {
                        CollectAxisChildMarkers(tr, db, id, targets);
                        continue;
                    }

                    // Any other polyline may be the leader of a composite block, so the whole
                    // current space is scanned for blocks whose leader is this id.
                    if (poly != null)
                        CollectPolylineBlockMarkers(tr, db, id, targets);
                }

                tr.Commit();
            }

            // Sign block definitions are ensured once, before any placement, and only when at
            // least one block will be placed.
            if (targets.Count > 0)
                SignTrafficMarkerService.EnsureSignBlocks(db);

            // Only blocks for which PlaceMarkerBlock reports success are counted, so the result
            // can be lower than the number of collected blocks.
            int updated = 0;
            foreach (var id in targets)
            {
                if (PlaceMarkerBlock(db, id))
                    updated++;
            }

            return updated;
        }

        /// <summary>
        /// Удаляет шлагбаумы, связанные с удаляемыми осями.
        /// </summary>
        public static int RemoveTrafficMarkersForAxisUids(Database db, string[] axisUids)
        {
            if (db == null || axisUids == null || axisUids.Length == 0)
                return 0;

            // Uids are normalized and blank results dropped, and the set ignores case, so two uids
            // that differ only in case count as one key.
            var uidSet = new HashSet<string>(axisUids
                .Select(AxisStorage.NormalizeAxisUid)
                .Where(v => !string.IsNullOrWhiteSpace(v)),
                StringComparer.OrdinalIgnoreCase);
            if (uidSet.Count == 0)
                return 0;

            int removed = 0;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Only the current space is scanned, so markers in other layouts are not
                    // touched.
                    var ms = tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (ms != null)
                    {
                        foreach (var id in ms)
                        {
                            var owner = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                            if (owner == null || owner.IsErased)
                                continue;
                            if (!TryResolveBlockMarker(tr, owner, out var ownerMarker, out _))
                                continue;

                            // The axis uid stored in the placement data wins over the one in the
                            // marker. The marker value is used only when no placement was read.
                            TryReadPlacement(owner, out var placement);
                            string axisUid = AxisStorage.NormalizeAxisUid(placement != null ? placement.AxisUid : ownerMarker != null ? ownerMarker.AxisUid : "");
                            if (!uidSet.Contains(axisUid))
                                continue;

                            // The leader is found through the block's marker parts. A block
                            // without a resolvable leader has nothing to clear and is not counted.
                            var parts = BuildMarkerParts(tr, db, owner, ownerMarker);
                            if (parts.LeaderId.IsNull)
                                continue;

                            // The count grows once per block whose leader marker was cleared, and
                            // not per entity removed.
                            SignTrafficMarkerService.ClearMarkerById(tr, parts.LeaderId);
                            removed++;
                        }
                    }

                    tr.Commit();
                }
            }
            catch
            {
                // Удаление основного объекта не должно падать из-за автообработки шлагбаума.
                // The transaction was not committed, so nothing was removed.
                return 0;
            }

            return removed;
        }

        /// <summary>
        /// Keeps insertion order with a linear scan, so blocks are later placed in the order they
        /// were found. Null, invalid or erased ids are never added.
        /// </summary>
        private static void AddUniqueObjectId(List<ObjectId> target, ObjectId id)
        {
            if (target == null || id.IsNull || !id.IsValid || id.IsErased)
                return;

            foreach (var existing in target)
            {
                if (existing == id)
                    return;
            }

            target.Add(id);
        }

        /// <summary>
        /// Queues every block in the current space whose stored axis uid or axis handle matches the
        /// changed axis or, for a main axis, one of its child axes.
        /// </summary>
        private static void CollectAxisChildMarkers(Transaction tr, Database db, ObjectId mainAxisId,
            List<ObjectId> target)
        {
            if (tr == null || db == null || mainAxisId.IsNull || target == null)
                return;

            AxisStorage.AxisInfo mainInfo;
            // An id that does not carry readable axis info yields no keys and no blocks.
            if (!AxisStorage.TryReadAxisInfo(mainAxisId, tr, out mainInfo) || mainInfo == null)
                return;

            HashSet<string> uidSet;
            HashSet<string> handleSet;
            CollectAxisKeys(db, tr, mainInfo, out uidSet, out handleSet);
            // With neither a uid nor a handle there is nothing to match blocks against, so the
            // space scan is skipped.
            if (uidSet.Count == 0 && handleSet.Count == 0)
                return;

            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (var id in ms)
            {
                var block = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (block == null || block.IsErased)
                    continue;

                CompositeMarker marker;
                SignDefinition config;
                if (!TryResolveBlockMarker(tr, block, out marker, out config))
                    continue;

                TryReadPlacement(block, out var placement);
                // Placement data is preferred over the marker for both keys, matching how
                // RemoveTrafficMarkersForAxisUids reads the uid.
                string blockUid = AxisStorage.NormalizeAxisUid(placement != null ? placement.AxisUid : marker != null ? marker.AxisUid : "");
                string blockHandle = ((placement != null ? placement.AxisHandle : marker != null ? marker.AxisHandle : "") ?? "").Trim();

                // A block matches on either key alone. A uid match survives a handle change and a
                // handle match works for blocks with no stored uid.
                bool uidRelated = !string.IsNullOrWhiteSpace(blockUid) && uidSet.Contains(blockUid);
                bool handleRelated = !string.IsNullOrWhiteSpace(blockHandle) && handleSet.Contains(blockHandle);
                if (uidRelated || handleRelated)
                    AddUniqueObjectId(target, id);
            }
        }

        /// <summary>
        /// Builds the uid and handle sets for an axis. A non-main axis, or a main axis with a blank
        /// uid, contributes only its own keys. For a main axis with uid A1 and handle 2F, each axis
        /// whose ParentUid normalizes to a1 (case ignored) adds its own uid and handle too.
        /// </summary>
        private static void CollectAxisKeys(Database db, Transaction tr, AxisStorage.AxisInfo mainInfo,
            out HashSet<string> uidSet, out HashSet<string> handleSet)
        {
            uidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            handleSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddAxisKeys(mainInfo, uidSet, handleSet);
            string mainUid = AxisStorage.NormalizeAxisUid(mainInfo != null ? mainInfo.Uid : "");
            if (mainInfo == null || !mainInfo.IsMain || string.IsNullOrWhiteSpace(mainUid))
                return;

            foreach (var info in AxisStorage.CollectAxisInfos(db, tr))
            {
                if (info == null)
                    continue;
                // Children are found by their ParentUid pointing at the main uid. Grandchildren
                // are not followed, because only direct parent links are compared.
                if (!string.Equals(AxisStorage.NormalizeAxisUid(info.ParentUid), mainUid, StringComparison.OrdinalIgnoreCase))
                    continue;

                AddAxisKeys(info, uidSet, handleSet);
            }
        }

        /// <summary>
        /// Blank uids and handles are skipped so they cannot match blocks that also lack those
        /// keys. Handles are trimmed but not otherwise normalized.
        /// </summary>
        private static void AddAxisKeys(AxisStorage.AxisInfo info, HashSet<string> uidSet, HashSet<string> handleSet)
        {
            if (info == null)
                return;

            string uid = AxisStorage.NormalizeAxisUid(info.Uid);
            if (!string.IsNullOrWhiteSpace(uid))
                uidSet.Add(uid);

            string handle = (info.HandleString ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(handle))
                handleSet.Add(handle);
        }

        /// <summary>
        /// Returns true when the block is a composite sign, either through its stored marker or
        /// through a rule found by its block name. In the second case a marker is built so that
        /// callers always get one on success.
        /// </summary>
        private static bool TryResolveBlockMarker(Transaction tr, BlockReference block,
            out CompositeMarker marker, out SignDefinition config)
        {
            marker = null;
            config = null;
            if (tr == null || block == null)
                return false;

            if (TryReadCompositeMarker(block, out marker) && marker != null
                && string.Equals(marker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase)
                && TryGetRule(marker.PublicCode, out config))
            {
                return true;
            }

            // Fallback for blocks whose marker is missing, has a different kind, or names a code
            // with no rule.
            string blockCode = GetBlockName(tr, block);
            if (!TryFindRuleByBlockName(blockCode, out config))
                return false;

            // Without placement data the synthesized marker carries only codes and an empty owner
            // handle, with no axis or picket fields.
            if (!TryReadPlacement(block, out var placement) || placement == null)
            {
                marker = new CompositeMarker
                {
                    PublicCode = config.Code,
                    BlockCode = blockCode,
                    Kind = BlockOwnerKind,
                    OwnerHandle = "",
                };
            }
            else
            {
                // With placement data the marker is rebuilt from it, and the placement's leader
                // handle is passed as the owner handle.
                marker = ToCompositeMarker(placement, BlockOwnerKind, placement.LeaderHandle ?? "");
            }

            return true;
        }

        /// <summary>
        /// Queues each block in the current space whose resolved leader is the given polyline. The
        /// whole space is scanned once per changed polyline.
        /// </summary>
        private static void CollectPolylineBlockMarkers(Transaction tr, Database db, ObjectId polyId, List<ObjectId> target)
        {
            if (tr == null || db == null || polyId.IsNull || target == null)
                return;

            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (var id in ms)
            {
                var block = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (block == null || block.IsErased)
                    continue;

                // The same two-way resolution as TryResolveBlockMarker, except that a stored
                // marker is accepted without keeping its rule.
                bool isComposite = TryReadCompositeMarker(block, out var marker) && marker != null
                    && string.Equals(marker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase)
                    && TryGetRule(marker.PublicCode, out _);
                if (!isComposite)
                {
                    string blockCode = GetBlockName(tr, block);
                    if (!TryFindRuleByBlockName(blockCode, out var config))
                        continue;

                    if (!TryReadPlacement(block, out var placement) || placement == null)
                    {
                        marker = new CompositeMarker
                        {
                            PublicCode = config.Code,
                            BlockCode = blockCode,
                            Kind = BlockOwnerKind,
                            OwnerHandle = "",
                        };
                    }
                    else
                    {
                        marker = ToCompositeMarker(placement, BlockOwnerKind, placement.LeaderHandle ?? "");
                    }
                }

                var parts = BuildMarkerParts(tr, db, block, marker);
                // A block is related only when its leader is exactly this polyline. Other geometry
                // the block refers to does not count.
                if (parts.LeaderId != polyId)
                    continue;

                AddUniqueObjectId(target, id);
            }
        }

        /// <summary>
        /// Reads everything placement needs in one transaction and commits before building the
        /// decision. ApplyPreviewToPlacement and PlaceBlockOnAxis then open their own transactions.
        /// Returns false when the block, its marker, its leader or a leader with at least two
        /// vertices is missing.
        /// </summary>
        private static bool PlaceMarkerBlock(Database db, ObjectId blockId)
        {
            if (db == null || blockId.IsNull || !blockId.IsValid || blockId.IsErased)
                return false;

            SignDefinition actualConfig;
            CompositeMarker actualMarker;
            CompositeLayout snapshot;
            Point3d axisStart;
            Point3d axisEnd;
            AxisContext decision;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var block = tr.GetObject(blockId, OpenMode.ForRead, false) as BlockReference;
                if (block == null || block.IsErased)
                {
                    tr.Commit();
                    return false;
                }

                // The snapshot may stay null here. In that case the leader's own placement data is
                // tried below.
                TryReadPlacement(block, out snapshot);

                // A marker whose kind is not BLOCK, or whose code has no rule, falls through to the
                // block-name lookup, as when blocks are collected by axis.
                if (!TryResolveBlockMarker(tr, block, out actualMarker, out actualConfig))
                {
                    tr.Commit();
                    return false;
                }

                var parts = BuildMarkerParts(tr, db, block, actualMarker);
                if (parts.LeaderId.IsNull)
                {
                    tr.Commit();
                    return false;
                }

                var leader = tr.GetObject(parts.LeaderId, OpenMode.ForRead, false) as Polyline;
                // The axis segment needs distinct start and end points, so a leader with fewer
                // than two vertices cannot be used.
                if (leader == null || leader.NumberOfVertices < 2)
                {
                    tr.Commit();
                    return false;
                }

                if (snapshot == null)
                    TryReadPlacement(leader, out snapshot);

                // Only the leader's first and last vertices are kept. Intermediate vertices do not
                // affect the preview.
                axisStart = leader.GetPoint3dAt(0);
                axisEnd = leader.GetPoint3dAt(leader.NumberOfVertices - 1);

                tr.Commit();
            }

            // The points and snapshot are copied out as values, so the decision is built after
            // this read transaction has ended.
            decision = BuildPlacement(db, actualConfig, actualMarker, snapshot, axisStart, axisEnd);
            return PlaceBlockOnAxis(db, blockId, actualConfig, decision);
        }

        /// <summary>
        /// Prefers the context from ResolveAxisInfo. Otherwise it builds one from the marker alone,
        /// with the placeholder picket text that HasPicketText treats as absent. In both cases the
        /// live axis preview may then overwrite the side, picket and axis identity. Returns null
        /// only when ResolveAxisInfo gives nothing and there is no marker, and PlaceBlockOnAxis
        /// then refuses to place.
        /// </summary>
        private static AxisContext BuildPlacement(Database db, SignDefinition config,
            CompositeMarker marker, CompositeLayout snapshot, Point3d axisStart, Point3d axisEnd)
        {
            AxisContext decision = ResolveAxisInfo(config, marker, snapshot);
            if (decision != null)
            {
                ApplyPreviewToPlacement(db, decision, axisStart, axisEnd);
                return decision;
            }

            if (marker == null)
                return null;

            // The side comes from which side-specific block name the marker's block code matches,
            // and defaults to R.
            decision = new AxisContext
            {
                SideCode = GetSideCode(config, marker != null ? marker.BlockCode : ""),
                PicketText = "ось не задана",
                PicketNote = "",
            };
            decision.Note = marker != null ? (marker.Note ?? "") : "";
            decision.AxisUid = marker != null ? AxisStorage.NormalizeAxisUid(marker.AxisUid) : "";
            decision.AxisKind = marker != null ? (marker.AxisKind ?? "") : "";
            decision.AxisName = marker != null ? (marker.AxisName ?? "") : "";
            decision.AxisHandle = marker != null ? (marker.AxisHandle ?? "") : "";
            // Real picket text stored in the marker replaces the placeholder. The live preview
            // below may replace it again.
            ApplyMarkerPicket(decision, marker);
            ApplyPreviewToPlacement(db, decision, axisStart, axisEnd);
            return decision;
        }

        /// <summary>
        /// Refreshes the decision from the live axis, so picket values follow axis edits. Nothing
        /// changes when the axis cannot be found or the preview gives no real picket text, and the
        /// stored values stay as they were.
        /// </summary>
        private static void ApplyPreviewToPlacement(Database db, AxisContext decision, Point3d axisStart, Point3d axisEnd)
        {
            if (db == null || decision == null)
                return;

            string axisUid = AxisStorage.NormalizeAxisUid(decision.AxisUid);
            string axisHandle = (decision.AxisHandle ?? "").Trim();
            if (string.IsNullOrWhiteSpace(axisUid) && string.IsNullOrWhiteSpace(axisHandle))
                return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                AxisStorage.AxisInfo currentInfo;
                Polyline liveAxis;
                if (!ResolveAxisAndPolyline(tr, db, axisUid, axisHandle, out currentInfo, out liveAxis))
                {
                    tr.Commit();
                    return;
                }

                // Secondary axes get a preview computed against their related axes inside this
                // transaction, while other axes use the polyline alone. Both previews use the
                // leader endpoints.
                AutocadPlugin.Views.CompositeBlockParametersForm.PreviewData preview =
                    currentInfo.IsSecondary
                        ? BuildSecondaryPreview(db, tr, liveAxis, currentInfo, axisStart, axisEnd)
                        : BuildPolylinePreview(liveAxis, currentInfo, axisStart, axisEnd);

                if (preview != null && HasPicketText(preview.PicketText))
                {
                    // An invalid side from the preview does not override the side already chosen.
                    if (IsValidSide(preview.SideCode))
                        decision.SideCode = preview.SideCode;
                    decision.PicketText = preview.PicketText;
                    decision.PicketNote = preview.PicketNote ?? "";
                    // Axis identity is rewritten from the live axis info, so a changed handle or
                    // name is carried into the stored data on placement.
                    decision.AxisUid = AxisStorage.NormalizeAxisUid(currentInfo.Uid);
                    decision.AxisKind = currentInfo.Kind ?? "";
                    decision.AxisName = currentInfo.Name ?? "";
                    decision.AxisHandle = currentInfo.HandleString ?? "";
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Finds the axis by handle first and checks it against the uid. Example: handle text 2F
        /// parses as hex to 47. If that object's uid differs from the requested uid, the handle
        /// result is dropped and the uid lookup decides. With a blank uid the handle result is
        /// accepted as it is. Succeeds only when axis info was read and the id opens as a polyline.
        /// </summary>
        private static bool ResolveAxisAndPolyline(Transaction tr, Database db, string uid, string handleText,
            out AxisStorage.AxisInfo info, out Polyline axis)
        {
            info = null;
            axis = null;
            if (tr == null || db == null)
                return false;

            ObjectId axisId = ObjectId.Null;
            string normalizedUid = AxisStorage.NormalizeAxisUid(uid);
            if (!string.IsNullOrWhiteSpace(handleText))
            {
                try
                {
                    long value;
                    // The handle text is read as hexadecimal, which is how AutoCAD writes handles
                    // as strings.
                    if (long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                        axisId = db.GetObjectId(false, new Handle(value), 0);
                }
                catch
                {
                    // Any exception from parsing or handle lookup leaves the id null, so the uid
                    // lookup can still run.
                    axisId = ObjectId.Null;
                }
            }

            if (!axisId.IsNull && AxisStorage.TryReadAxisInfo(axisId, tr, out info) && info != null)
            {
                string liveUid = AxisStorage.NormalizeAxisUid(info.Uid);
                if (!string.IsNullOrWhiteSpace(normalizedUid)
                    && !string.Equals(normalizedUid, liveUid, StringComparison.OrdinalIgnoreCase))
                {
                    info = null;
                    axisId = ObjectId.Null;
                }
            }
            else
            {
                info = null;
                axisId = ObjectId.Null;
            }

            // The uid lookup runs only when the handle gave no usable axis. A blank uid with no
            // handle match ends in failure through the null info below.
            if (axisId.IsNull && !string.IsNullOrWhiteSpace(normalizedUid))
            {
                axisId = AxisStorage.TryGetAxisIdByUid(db, tr, normalizedUid);
                if (axisId.IsNull || !AxisStorage.TryReadAxisInfo(axisId, tr, out info) || info == null)
                    return false;
            }

            return info != null && TryOpenPolyline(tr, axisId, out axis);
        }

        /// <summary>
        /// Copies picket values from the marker only when they hold content, so blank or
        /// placeholder marker values never clear what the decision already has.
        /// </summary>
        private static void ApplyMarkerPicket(AxisContext decision, CompositeMarker marker)
        {
            if (decision == null || marker == null)
                return;

            if (HasPicketText(marker.PicketText))
                decision.PicketText = marker.PicketText;
            if (!string.IsNullOrWhiteSpace(marker.PicketNote))
                decision.PicketNote = marker.PicketNote;
        }

        /// <summary>
        /// True only for non-blank text other than the placeholder. The comparison trims the text
        /// and ignores case, so the placeholder with extra spaces or in capitals still counts as
        /// absent.
        /// </summary>
        private static bool HasPicketText(string picketText)
        {
            string text = (picketText ?? "").Trim();
            return text.Length > 0
                && !string.Equals(text, "ось не задана", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The side is "L" only when the block name matches the rule's LeftBlockName. Every other
        /// case, including no rule, gives "R".
        /// </summary>
        private static string GetSideCode(SignDefinition config, string blockCode)
        {
            // Both the block code and the rule's names are normalized the same way before
            // comparing, so only the normalized forms must agree.
            string normalized = NormalizeBlockName(blockCode);
            if (config != null)
            {
                if (!string.IsNullOrWhiteSpace(config.LeftBlockName)
                    && string.Equals(normalized, NormalizeBlockName(config.LeftBlockName), StringComparison.OrdinalIgnoreCase))
                    return "L";

                if (!string.IsNullOrWhiteSpace(config.RightBlockName)
                    && string.Equals(normalized, NormalizeBlockName(config.RightBlockName), StringComparison.OrdinalIgnoreCase))
                    return "R";
            }

            return "R";
        }

        /// <summary>
        /// Does all writing in one transaction: the block is moved to the leader's last vertex,
        /// switched to the side-specific definition, rotated along the leader, scaled from project
        /// settings, and given fresh stored entities, labels and face flow. The definition file is
        /// checked and loaded before the transaction opens, and a missing file or a failed load
        /// returns false without touching the block.
        /// </summary>
        private static bool PlaceBlockOnAxis(Database db, ObjectId blockId, SignDefinition config, AxisContext decision)
        {
            if (db == null || blockId.IsNull || config == null || decision == null)
                return false;

            // An invalid side falls back to R, matching GetSideCode's default.
            string sideCode = IsValidSide(decision.SideCode) ? decision.SideCode : "R";
            string blockName = SelectSideBlockName(config, sideCode);
            string blockPath = Path.Combine(BlockService.GetBlocksDirectory(), blockName + ".dwg");
            if (!File.Exists(blockPath) || !TryEnsureBlockDefinition(db, blockName, blockPath, out _))
                return false;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var block = tr.GetObject(blockId, OpenMode.ForWrite, false) as BlockReference;
                if (block == null || block.IsErased)
                {
                    tr.Commit();
                    return false;
                }

                CompositeMarker actualMarker;
                // A block without a readable marker gets a minimal one, so BuildMarkerParts can
                // still look for its leader.
                if (!TryReadCompositeMarker(block, out actualMarker) || actualMarker == null)
                    actualMarker = new CompositeMarker { PublicCode = config.Code, BlockCode = blockName, Kind = BlockOwnerKind };

                var parts = BuildMarkerParts(tr, db, block, actualMarker);
                if (parts.LeaderId.IsNull)
                {
                    tr.Commit();
                    return false;
                }

                var axis = tr.GetObject(parts.LeaderId, OpenMode.ForWrite, false) as Polyline;
                if (axis == null || axis.NumberOfVertices < 2)
                {
                    tr.Commit();
                    return false;
                }

                // The block's insertion point is placed on the leader's last vertex.
                var newPos = axis.GetPoint3dAt(axis.NumberOfVertices - 1);
                block.Position = newPos;

                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (!bt.Has(blockName))
                {
                    // Committing here keeps the position change already made above, though the
                    // definition and rotation stay unchanged.
                    tr.Commit();
                    return false;
                }

                block.BlockTableRecord = bt[blockName];
                // Rotation is derived from the vector from the leader's first vertex to its last,
                // for example (10,0,0) minus (0,0,0), together with the rule and side.
                block.Rotation = GetDirectionAngle(config, sideCode, newPos - axis.GetPoint3dAt(0));

                var settings = ProjectSettingsService.Load(db, tr);
                // Scale and text height pass through the settings service's normalizers before
                // use, and the same scale is applied on all three axes.
                double scale = ProjectSettingsService.NormalizeSignScale(settings.SignScale);
                double textHeight = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);
                block.ScaleFactors = new Scale3d(scale, scale, scale);
                block.RecordGraphicsModified(true);

                // The stored composite data is written before labels are placed, in the same
                // transaction, using the final definition name and decision.
                StoreCompositeEntities(tr, block, axis, config.Code, blockName, decision);
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                PlaceSignLabels(tr, db, ms, config, blockName, block, axis, decision, scale, textHeight, false);

                // Face flow is applied by the decision's axis uid, which the live preview may have
                // refreshed.
                SignTrafficMarkerService.ApplyFaceFlowByUid(tr, db, block.ObjectId, axis.ObjectId, decision.AxisUid);

                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Placement data read from a block or leader by TryReadPlacement. In this file it supplies
        /// the axis uid, axis handle and leader handle, and it serves as the snapshot passed to
        /// BuildPlacement.
        /// </summary>
        private sealed class CompositeLayout
        {
            public string PublicCode;
            public string BlockCode;
            public string BlockHandle;
            public string LeaderHandle;
            public string AxisUid;
            public string AxisKind;
            public string AxisName;
            public string AxisHandle;
            public string SideCode;
            public string PicketText;
            public string PicketNote;
            public string Note;
            public string LabelHandle;
            public string PicketHandle;
            public string PicketNoteHandle;
        }

        /// <summary>
        /// Axis-aligned bounds in the XY plane.
        /// </summary>
        private sealed class HorizontalExtent
        {
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;

            /// <summary>
            /// Midpoint of the X range. For example, MinX 2 and MaxX 10 give 6.
            /// </summary>
            public double CenterX
            {
                get { return (MinX + MaxX) * 0.5; }
            }
        }

        private sealed class PlacementGeometry
        {
            public Point3d DefaultAnchor;
            public double GivenRotation;
            public Point3d GivenAnchor;
            public Point3d OwnerBase;
            public double TextHeight;
            public double DefaultRotation;
            public bool IsLegacy;
        }

        /// <summary>
        /// A sign rule. Code is written into markers, and the left and right block names decide the
        /// side and the definition swapped in on placement.
        /// </summary>
        private sealed class SignDefinition
        {
            public string Code;
            public string DisplayCode;
            public string Title;
            public string BlockName;
            public string LeftBlockName;
            public string RightBlockName;
            public string Layer;
        }

        /// <summary>
        /// The placement decision handed from BuildPlacement to PlaceBlockOnAxis. It holds the
        /// side, picket texts and the identity of the axis the block is bound to.
        /// </summary>
        private sealed class AxisContext
        {
            public string SideCode;
            public string AxisHandle;
            public string AxisName;
            public string AxisUid;
            public string AxisKind;
            public string PicketText;
            public string PicketNote;
            public string Note;
        }

        /// <summary>
        /// Ids of a block's leader and text parts. Each starts as ObjectId.Null, which callers test
        /// to detect a missing part.
        /// </summary>
        private sealed class LeaderResult
        {
            public ObjectId LeaderId = ObjectId.Null;
            public ObjectId LabelId = ObjectId.Null;
            public ObjectId PicketId = ObjectId.Null;
            public ObjectId PicketNoteId = ObjectId.Null;
        }

        /// <summary>
        /// Marker data stored on a composite block. Kind must equal BlockOwnerKind, and PublicCode
        /// must have a rule, for the marker to be used without a block-name lookup.
        /// </summary>
        public sealed class CompositeMarker
        {
            public string PublicCode;
            public string BlockCode;
            public string Kind;
            public string OwnerHandle;
            public string AxisUid;
            public string AxisKind;
            public string AxisName;
            public string AxisHandle;
            public string Note;
            public string PicketText;
            public string PicketNote;
        }

        private sealed class OffsetVector
        {
            public Vector3d Direction;
            public double Rotation;
        }
    }
}
