/*
 * Lets the user edit a composite sign that is already placed. Starting from whatever entity was
 * picked (the block, its label, its leader, or a picket or picket-note text), it finds the owning
 * block reference and its marker, and collects the leader and text parts around it. It then asks
 * for new placement parameters through a dialog, swaps the block definition, and repositions,
 * rotates and rescales the block before rewriting its stored data and labels. Parts are identified
 * by composite markers read from entities, with fallbacks to legacy placement data and to how
 * close leader polylines lie to the block's insertion point. TryEdit uses two transactions with
 * the dialog between them, and the second one re-resolves every object from the picked id instead
 * of reusing objects opened in the first.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using AutocadPlugin.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AutocadPlugin.Services.Cad
{
    public static partial class CompositeBlockPlacementService
    {
        /// <summary>
        /// Wraps the angle into (-π, π] and then folds it into [-π/2, π/2] by adding or removing a
        /// half turn, so the result never points backwards; for example 3π/4 becomes -π/4, while
        /// exactly ±π/2 is left as it is.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            while (angle <= -Math.PI)
                angle += 2.0 * Math.PI;
            while (angle > Math.PI)
                angle -= 2.0 * Math.PI;
            if (angle > Math.PI / 2.0)
                angle -= Math.PI;
            else if (angle < -Math.PI / 2.0)
                angle += Math.PI;
            return angle;
        }

        /// <summary>
        /// Folds an angle into (-π/2, π/2], so opposite directions get the same value: atan2 of a
        /// leftward axis gives π, which becomes 0, and a downward axis gives -π/2, which becomes
        /// +π/2.
        /// </summary>
        private static double NormalizeAxisAngle(double angle)
        {
            while (angle <= -Math.PI / 2.0)
                angle += Math.PI;
            while (angle > Math.PI / 2.0)
                angle -= Math.PI;
            return angle;
        }

        /// <summary>
        /// The result depends only on faceAxis, turned into an axis angle so the block is never
        /// rotated upside down; an axis shorter than the global vector tolerance yields 0.
        /// </summary>
        private static double GetDirectionAngle(SignDefinition definition, string placement, Vector3d faceAxis)
        {
            if (faceAxis.Length <= Tolerance.Global.EqualVector)
                return 0.0;

            return NormalizeAxisAngle(Math.Atan2(faceAxis.Y, faceAxis.X));
        }

        /// <summary>
        /// Resolves any picked composite part to its root block reference and that block's marker,
        /// returning false when the pick belongs to no recognised composite sign.
        /// </summary>
        private static bool TryFindMarkedBlock(
            Transaction tr,
            Database db,
            ObjectId pickedId,
            out BlockReference root,
            out CompositeMarker marker)
        {
            root = null;
            marker = null;
            // A null, invalid or erased id cannot be opened, so the method stops here with both
            // outputs null.
            if (tr == null || db == null || pickedId.IsNull || !pickedId.IsValid || pickedId.IsErased)
                return false;

            Entity picked = null;
            // An exception while opening the object is swallowed, and the pick is treated as not
            // found.
            try { picked = tr.GetObject(pickedId, OpenMode.ForRead, false) as Entity; }
            catch { }
            if (picked == null)
                return false;

            // An unmarked pick is still accepted when it is a block reference whose block name
            // matches a rule; this covers blocks placed without a composite marker.
            if (!TryReadCompositeMarker(picked, out marker) || marker == null)
            {
                BlockReference br = picked as BlockReference;
                SignDefinition legacyRule;
                string legacyBlockCode = GetBlockName(tr, br);
                if (br != null && TryFindRuleByBlockName(legacyBlockCode, out legacyRule))
                {
                    root = br;
                    CompositeLayout legacyLayout;
                    // Without stored placement data, a minimal block-kind marker is built from the
                    // rule code and block name, with an empty owner handle, so later leader lookup
                    // falls back to geometry.
                    if (!TryReadPlacement(br, out legacyLayout) || legacyLayout == null)
                    {
                        marker = new CompositeMarker();
                        marker.PublicCode = legacyRule.Code;
                        marker.BlockCode = legacyBlockCode;
                        marker.Kind = BlockOwnerKind;
                        marker.OwnerHandle = "";
                    }
                    else
                    {
                        marker = ToCompositeMarker(legacyLayout, BlockOwnerKind, legacyLayout.LeaderHandle ?? "");
                    }
                    return true;
                }
                marker = null;
                return false;
            }

            // The picked entity is itself the root; this succeeds only if the marked entity really
            // is a block reference.
            if (string.Equals(marker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase))
            {
                root = picked as BlockReference;
                return root != null;
            }

            string ownerHandle = "";
            // A label marker's owner handle points straight at the block.
            if (string.Equals(marker.Kind, LabelKind, StringComparison.OrdinalIgnoreCase))
            {
                ownerHandle = marker.OwnerHandle ?? "";
            }
            else if (string.Equals(marker.Kind, LeaderOwnerKind, StringComparison.OrdinalIgnoreCase))
            {
                // A leader's marker normally names its block; when it does not, the block is found
                // by searching for a block marker that stores this leader's own handle.
                ownerHandle = marker.OwnerHandle ?? "";
                if (string.IsNullOrWhiteSpace(ownerHandle))
                    ownerHandle = ResolveOwnerHandle(tr, db, picked.Handle.ToString());
            }
            else if (string.Equals(marker.Kind, PicketKind, StringComparison.OrdinalIgnoreCase)
                || string.Equals(marker.Kind, PicketNoteKind, StringComparison.OrdinalIgnoreCase))
            {
                // Pickets and picket notes are owned by the leader, so their owner handle is a
                // leader handle and has to be resolved one more step to reach the block.
                string ownerCandidate = marker.OwnerHandle ?? "";
                ownerHandle = ResolveOwnerHandle(tr, db, ownerCandidate);
            }

            // Any other marker kind leaves ownerHandle empty, and the lookup below then returns
            // false.
            return TryFindMarkedBlockByHandle(tr, db, ownerHandle, out root, out marker);
        }

        /// <summary>
        /// Maps a leader handle to its block's handle in two linear scans of the current space:
        /// first through the leader's own marker, then through a block marker whose OwnerHandle
        /// equals the leader handle. Returns an empty string when neither matches.
        /// </summary>
        private static string ResolveOwnerHandle(Transaction tr, Database db, string leaderHandle)
        {
            if (tr == null || db == null || string.IsNullOrWhiteSpace(leaderHandle))
                return "";

            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);

            foreach (ObjectId id in ms)
            {
                Entity entity = null;
                try { entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { }
                if (entity == null)
                    continue;
                if (!string.Equals(entity.Handle.ToString(), leaderHandle, StringComparison.OrdinalIgnoreCase))
                    continue;

                CompositeMarker leaderMarker;
                if (TryReadCompositeMarker(entity, out leaderMarker) && leaderMarker != null
                    && string.Equals(leaderMarker.Kind, LeaderOwnerKind, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(leaderMarker.OwnerHandle))
                {
                    return leaderMarker.OwnerHandle;
                }
            }

            // Second pass: the leader carries no usable owner, so look for the block that refers
            // back to it.
            foreach (ObjectId blockId in ms)
            {
                BlockReference br = tr.GetObject(blockId, OpenMode.ForRead, false) as BlockReference;
                if (br == null)
                    continue;

                CompositeMarker blockMarker;
                if (!TryReadCompositeMarker(br, out blockMarker) || blockMarker == null || !string.Equals(blockMarker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(blockMarker.OwnerHandle ?? "", leaderHandle, StringComparison.OrdinalIgnoreCase))
                    return br.Handle.ToString();
            }

            return "";
        }
        /// <summary>
        /// Looks up a block reference in the current space by hex handle text, comparing
        /// case-insensitively. It accepts the block when it carries a block-kind marker or legacy
        /// placement data, converting the latter into a block-kind marker.
        /// </summary>
        private static bool TryFindMarkedBlockByHandle(Transaction tr, Database db, string handleText, out BlockReference root, out CompositeMarker marker)
        {
            root = null;
            marker = null;
            if (tr == null || db == null || string.IsNullOrWhiteSpace(handleText))
                return false;

            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);

            foreach (ObjectId id in ms)
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (br == null)
                    continue;

                if (!string.Equals(br.Handle.ToString(), handleText, StringComparison.OrdinalIgnoreCase))
                    continue;

                CompositeMarker blockMarker;
                if (TryReadCompositeMarker(br, out blockMarker) && blockMarker != null && string.Equals(blockMarker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase))
                {
                    root = br;
                    marker = blockMarker;
                    return true;
                }

                // A block with a marker of another kind may still carry legacy placement data,
                // which is turned into a marker here.
                CompositeLayout layout;
                if (TryReadPlacement(br, out layout) && layout != null)
                {
                    root = br;
                    marker = ToCompositeMarker(layout, BlockOwnerKind, layout.LeaderHandle ?? "");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the ids of the leader, label, picket and picket note belonging to a root block.
        /// Any id that cannot be found stays ObjectId.Null.
        /// </summary>
        private static LeaderResult BuildMarkerParts(Transaction tr, Database db, BlockReference root, CompositeMarker marker)
        {
            LeaderResult parts = new LeaderResult();
            if (tr == null || db == null || root == null)
                return parts;

            // Handles stored in legacy placement data are tried first; if they lead to a live
            // leader polyline, the search ends here. Otherwise the ids found so far are kept and
            // may be overwritten by the marker scan below.
            CompositeLayout legacyLayoutRoot;
            if (TryReadPlacement(root, out legacyLayoutRoot) && legacyLayoutRoot != null)
            {
                parts.LeaderId = GetObjectIdByHandle(tr, db, legacyLayoutRoot.LeaderHandle, typeof(Polyline));
                parts.LabelId = GetObjectIdByHandle(tr, db, legacyLayoutRoot.LabelHandle, typeof(DBText));
                parts.PicketId = GetObjectIdByHandle(tr, db, legacyLayoutRoot.PicketHandle, typeof(DBText));
                parts.PicketNoteId = GetObjectIdByHandle(tr, db, legacyLayoutRoot.PicketNoteHandle, typeof(DBText));
                if (!parts.LeaderId.IsNull)
                    return parts;
            }

            string rootHandle = root.Handle.ToString();
            string publicCode = marker == null ? "" : (marker.PublicCode ?? "");
            string ownerHandle = marker == null ? "" : (marker.OwnerHandle ?? "");
            List<Tuple<ObjectId, double>> candidates = new List<Tuple<ObjectId, double>>();

            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                Entity ent = null;
                try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { }
                if (ent == null)
                    continue;

                CompositeMarker m;
                if (!TryReadCompositeMarker(ent, out m))
                    continue;

                // With no public code to compare, every marked leader counts as matching, so every
                // one of them becomes a candidate.
                bool ownerMatches = string.IsNullOrWhiteSpace(publicCode) || string.Equals(m.PublicCode ?? "", publicCode, StringComparison.OrdinalIgnoreCase);
                if (string.Equals(m.Kind, LeaderOwnerKind, StringComparison.OrdinalIgnoreCase))
                {
                    Polyline pl = ent as Polyline;
                    if (pl == null || pl.NumberOfVertices < 2)
                        continue;

                    // An exact ownership link wins over distance: either the root marker names
                    // this polyline, or the leader names the root. When several leaders match, the
                    // last one in iteration order is kept.
                    if (!string.IsNullOrWhiteSpace(ownerHandle) && string.Equals(pl.Handle.ToString(), ownerHandle, StringComparison.OrdinalIgnoreCase))
                    {
                        parts.LeaderId = id;
                        continue;
                    }
                    if (string.Equals(m.OwnerHandle ?? "", rootHandle, StringComparison.OrdinalIgnoreCase))
                    {
                        parts.LeaderId = id;
                        continue;
                    }

                    // The leader's last vertex is taken as the end near the block; this distance
                    // both filters candidates and ranks them.
                    double d = pl.GetPoint3dAt(pl.NumberOfVertices - 1).DistanceTo(root.Position);
                    if (ownerMatches || d <= GetSearchRadius(db, root))
                        candidates.Add(Tuple.Create(id, d));
                }
                else if (string.Equals(m.Kind, LabelKind, StringComparison.OrdinalIgnoreCase))
                {
                    // A label is taken only if it matches the public code and its owner handle is
                    // the root block itself.
                    if (!ownerMatches)
                        continue;
                    if (string.Equals(m.OwnerHandle ?? "", rootHandle, StringComparison.OrdinalIgnoreCase))
                        parts.LabelId = id;
                }
            }

            // With no direct link, the candidate whose tail is closest to the block's insertion
            // point is chosen.
            if (parts.LeaderId.IsNull && candidates.Count > 0)
                parts.LeaderId = candidates.OrderBy(t => t.Item2).First().Item1;
            // As a last resort, a purely geometric search is run, which may also pick unmarked
            // polylines.
            if (parts.LeaderId.IsNull)
                parts.LeaderId = FindNearestLeader(tr, db, root);

            // Pickets and picket notes are linked to the leader rather than to the block, so they
            // can only be found once a leader is known.
            if (!parts.LeaderId.IsNull)
            {
                Polyline leader = tr.GetObject(parts.LeaderId, OpenMode.ForRead, false) as Polyline;
                string leaderHandle = leader == null ? "" : leader.Handle.ToString();
                foreach (ObjectId id in ms)
                {
                    Entity ent = null;
                    try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { }
                    if (ent == null)
                        continue;

                    CompositeMarker m;
                    if (!TryReadCompositeMarker(ent, out m))
                        continue;

                    if (!string.Equals(m.OwnerHandle ?? "", leaderHandle, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (string.Equals(m.Kind, PicketKind, StringComparison.OrdinalIgnoreCase))
                        parts.PicketId = id;
                    else if (string.Equals(m.Kind, PicketNoteKind, StringComparison.OrdinalIgnoreCase))
                        parts.PicketNoteId = id;
                }
            }

            return parts;
        }

        /// <summary>
        /// Turns hex handle text into an ObjectId, returning ObjectId.Null if the text does not
        /// parse, the object is missing or erased, is not an entity, or is not of expectedType. Any
        /// exception also yields ObjectId.Null.
        /// </summary>
        private static ObjectId GetObjectIdByHandle(Transaction tr, Database db, string handleText, Type expectedType)
        {
            if (tr == null || db == null || string.IsNullOrWhiteSpace(handleText))
                return ObjectId.Null;
            try
            {
                long raw;
                // Handles are stored as hex text; for example "1A3" parses to 419.
                if (!long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw))
                    return ObjectId.Null;
                // A false first argument means no new id is created for an unknown handle.
                ObjectId id = db.GetObjectId(false, new Handle(raw), 0);
                if (id.IsNull || !id.IsValid || id.IsErased)
                    return ObjectId.Null;
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent == null || ent.IsErased)
                    return ObjectId.Null;
                if (expectedType != null && !expectedType.IsInstanceOfType(ent))
                    return ObjectId.Null;
                return id;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Ranks every polyline in the current space with at least two vertices by distance to the
        /// block's insertion point, in three tiers. Marked leaders whose tail is in range score
        /// their tail distance, unmarked polylines with the tail in range add one radius, and
        /// marked leaders reached only by their head add two radii.
        /// </summary>
        private static ObjectId FindNearestLeader(Transaction tr, Database db, BlockReference root)
        {
            if (tr == null || db == null || root == null)
                return ObjectId.Null;

            List<Tuple<ObjectId, double>> candidates = new List<Tuple<ObjectId, double>>();
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            double radius = GetSearchRadius(db, root);
            foreach (ObjectId id in ms)
            {
                Polyline pl = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                if (pl == null || pl.NumberOfVertices < 2)
                    continue;

                CompositeMarker m;
                bool leaderKind = TryReadCompositeMarker(pl, out m)
                    && m != null
                    && string.Equals(m.Kind, LeaderOwnerKind, StringComparison.OrdinalIgnoreCase);

                double tailDist = pl.GetPoint3dAt(pl.NumberOfVertices - 1).DistanceTo(root.Position);
                if (tailDist <= radius)
                {
                    // Example with radius 10: a marked leader whose tail is 4 away scores 4, an
                    // unmarked polyline whose tail is 1 away scores 11, and a marked leader whose
                    // head is 3 away scores 23. So any marked tail match beats any unmarked one.
                    double score = leaderKind ? tailDist : tailDist + radius;
                    candidates.Add(Tuple.Create(id, score));
                    continue;
                }

                // Only marked leaders are checked by their first vertex, which covers leaders
                // drawn in the reverse direction.
                if (leaderKind)
                {
                    double headDist = pl.GetPoint3dAt(0).DistanceTo(root.Position);
                    if (headDist <= radius)
                    {
                        double score = headDist + radius * 2.0;
                        candidates.Add(Tuple.Create(id, score));
                    }
                }
            }

            if (candidates.Count == 0)
                return ObjectId.Null;

            return candidates.OrderBy(t => t.Item2).First().Item1;
        }

        /// <summary>
        /// The matching radius is at least GeometryTolerance and the unit-scaled value of 10, and
        /// grows to 2% of the block's extents diagonal; for 300 by 400 extents the diagonal is 500,
        /// which gives 10.
        /// </summary>
        private static double GetSearchRadius(Database db, BlockReference root)
        {
            double scalePad = Math.Max(GeometryTolerance, ScaleForUnits(db, 10.0));
            if (root == null)
                return scalePad;

            try
            {
                // GeometricExtents can throw for some references; in that case the lower bound
                // computed above is kept.
                Extents3d ex = root.GeometricExtents;
                double w = Math.Abs(ex.MaxPoint.X - ex.MinPoint.X);
                double h = Math.Abs(ex.MaxPoint.Y - ex.MinPoint.Y);
                double diag = Math.Sqrt(w * w + h * h);
                scalePad = Math.Max(scalePad, diag * 0.02);
            }
            catch { }

            return scalePad;
        }

        /// <summary>
        /// Returns false when the pick is invalid or not an editable composite, and error then
        /// stays null. Returns true when the pick was handled: error is null on success and holds a
        /// message on failure or cancellation.
        /// </summary>
        public static bool TryEdit(Database db, ObjectId pickedId, out string error)
        {
            error = null;
            if (db == null || pickedId.IsNull || !pickedId.IsValid || pickedId.IsErased)
                return false;

            SignDefinition spec;
            CompositeMarker marker;
            Point3d p1;
            Point3d p2;
            string axisUid;
            string note;

            // The first transaction only reads data. Its values (leader points, axis uid, note,
            // rule) are copied into locals because the dialog runs after it has been committed.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference root;
                // Even on the early exits the transaction is committed rather than disposed
                // uncommitted.
                if (!TryFindMarkedBlock(tr, db, pickedId, out root, out marker) || root == null || !TryGetRule(marker.PublicCode, out spec))
                {
                    tr.Commit();
                    return false;
                }

                // An unresolved leader still returns true: the pick was a composite sign, so the
                // caller receives an error instead of trying other picks.
                LeaderResult parts = BuildMarkerParts(tr, db, root, marker);
                if (parts.LeaderId.IsNull)
                {
                    error = "Не найдена выноска АПП.";
                    tr.Commit();
                    return true;
                }

                Polyline leader = tr.GetObject(parts.LeaderId, OpenMode.ForRead, false) as Polyline;
                if (leader == null || leader.NumberOfVertices < 2)
                {
                    error = "Выноска АПП повреждена.";
                    tr.Commit();
                    return true;
                }

                // The first two leader vertices give the dialog its initial placement.
                p1 = leader.GetPoint3dAt(0);
                p2 = leader.GetPoint3dAt(1);
                CompositeLayout placement = null;
                // Placement data is read from the block first and from the leader second; without
                // either, the axis uid and note come from the marker.
                TryReadPlacement(root, out placement);
                if (placement == null)
                    TryReadPlacement(leader, out placement);
                axisUid = placement == null ? (marker.AxisUid ?? "") : (placement.AxisUid ?? "");
                note = placement == null ? (marker.Note ?? "") : (placement.Note ?? "");

                tr.Commit();
            }

            // The dialog runs with no transaction open; a null context means the user cancelled.
            AxisContext context = ShowPlacementDialog(db, p1, p2, axisUid, note);
            if (context == null)
            {
                error = "Редактирование АПП отменено.";
                return true;
            }

            // An invalid side code falls back to "R", and the side selects which block variant of
            // the rule is used.
            string side = IsValidSide(context.SideCode) ? context.SideCode : "R";
            string newBlockCode = SelectSideBlockName(spec, side);
            string newBlockPath = Path.Combine(BlockService.GetBlocksDirectory(), newBlockCode + ".dwg");
            if (!File.Exists(newBlockPath))
            {
                error = "Файл составного блока не найден: " + newBlockPath;
                return true;
            }

            // The block definition is imported from its DWG file before the write transaction
            // starts, so the BlockTable lookup below can find it.
            if (!TryEnsureBlockDefinition(db, newBlockCode, newBlockPath, out error))
                return true;

            SignTrafficMarkerService.EnsureSignBlocks(db);

            // Everything is looked up again from pickedId, because objects from the first
            // transaction are not reused after it is disposed.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CompositeMarker srcMarker;
                BlockReference root;
                if (!TryFindMarkedBlock(tr, db, pickedId, out root, out srcMarker) || root == null)
                {
                    tr.Commit();
                    return false;
                }

                // The root is reopened for write; the lookup above returned it for read.
                BlockReference freshRoot = tr.GetObject(root.ObjectId, OpenMode.ForWrite, false) as BlockReference;
                if (freshRoot == null || freshRoot.IsErased)
                {
                    error = "Блок АПП не найден.";
                    tr.Commit();
                    return true;
                }

                CompositeMarker freshMarker;
                // The marker stored on the block is preferred. If it is missing or of another
                // kind, the one resolved from the pick is used, and editing stops unless a
                // block-kind marker remains.
                if (!TryReadCompositeMarker(freshRoot, out freshMarker) || !string.Equals(freshMarker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase))
                    freshMarker = srcMarker;
                if (freshMarker == null || !string.Equals(freshMarker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase))
                {
                    tr.Commit();
                    return false;
                }

                LeaderResult freshParts = BuildMarkerParts(tr, db, freshRoot, freshMarker);
                if (freshParts.LeaderId.IsNull)
                {
                    error = "Не найдена выноска АПП.";
                    tr.Commit();
                    return true;
                }

                Polyline leader = tr.GetObject(freshParts.LeaderId, OpenMode.ForWrite, false) as Polyline;
                if (leader == null || leader.NumberOfVertices < 2)
                {
                    error = "Выноска АПП повреждена.";
                    tr.Commit();
                    return true;
                }

                // The block is moved to the leader's second vertex, which is the attach point.
                Point3d leaderAttach = leader.GetPoint3dAt(1);
                freshRoot.Position = leaderAttach;

                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (!bt.Has(newBlockCode))
                {
                    error = "Определение блока АПП не найдено: " + newBlockCode;
                    tr.Commit();
                    return true;
                }

                // Switching BlockTableRecord replaces the referenced definition while keeping the
                // same entity and handle, so links that point at the block stay valid.
                freshRoot.BlockTableRecord = bt[newBlockCode];
                // The rotation follows the direction of the leader's first segment, folded so the
                // block is never upside down.
                freshRoot.Rotation = GetDirectionAngle(spec, side, leader.GetPoint3dAt(1) - leader.GetPoint3dAt(0));
                // Scale and text height come from project settings saved in the drawing and pass
                // through the service's normalisation before use.
                ProjectSettings settings = ProjectSettingsService.Load(db, tr);
                double sc = ProjectSettingsService.NormalizeSignScale(settings.SignScale);
                double th = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);
                freshRoot.ScaleFactors = new Scale3d(sc, sc, sc);
                freshRoot.RecordGraphicsModified(true);

                // The updated rule code, block code and dialog context are stored on the block and
                // leader before the labels are rebuilt.
                StoreCompositeEntities(tr, freshRoot, leader, spec.Code, newBlockCode, context);

                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Labels are placed in the current space using the block's new position, scale and
                // text height.
                PlaceSignLabels(tr, db, ms, spec, newBlockCode, freshRoot, leader, context, sc, th, false);
                SignTrafficMarkerService.ApplyFaceFlowByUid(tr, db, freshRoot.ObjectId, leader.ObjectId, context.AxisUid);
                tr.Commit();
            }

            return true;
        }
        /// <summary>
        /// Tries each picked id in order and stops at the first one that TryEdit handles; that
        /// call's error is returned. When no id is handled, the result is false and error is null.
        /// </summary>
        public static bool TryEdit(Database db, IEnumerable<ObjectId> pickedIds, out string error)
        {
            error = null;
            if (db == null)
                return false;
            if (pickedIds != null)
            {
                foreach (ObjectId pickedId in pickedIds)
                {
                    if (TryEdit(db, pickedId, out error))
                        return true;
                }
            }
            return false;
        }

    }
}
