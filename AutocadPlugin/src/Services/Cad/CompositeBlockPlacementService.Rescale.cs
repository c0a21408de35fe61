/*
 * Rescales composite sign markers already placed in a drawing and re-places their labels, and
 * helps pick which side of an axis a sign belongs on. ApplyScaleInTransaction scans model space
 * and, if different, the current space, and sorts entities into sign blocks, leader polylines, and
 * their label and picket texts, linked through owner handles stored in composite markers. It
 * measures each text's offset from its owner at the old scale before writing anything, then
 * rescales the blocks and rebuilds each text's position from that offset times the scale ratio.
 * RefreshAllLabels re-runs full label placement for every recognised sign block using the project
 * settings. The side helpers work out L or R from the current axis geometry and only ask the user
 * when that fails.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StationingPlugin;

namespace AutocadPlugin.Services.Cad
{
    public static partial class CompositeBlockPlacementService
    {
        /// <summary>
        /// Prefers the dynamic block definition's record so a dynamic block reports its definition
        /// name; if that lookup throws or yields no record, the second attempt reads the
        /// reference's own BlockTableRecord. Returns an empty string for null inputs or when both
        /// attempts fail.
        /// </summary>
        private static string GetBlockName(Transaction tr, BlockReference reference)
        {
            if (tr == null || reference == null) return "";

            try
            {
                ObjectId btrId = reference.DynamicBlockTableRecord;
                // A null DynamicBlockTableRecord id falls back to the plain record before opening.
                if (btrId.IsNull)
                {
                    btrId = reference.BlockTableRecord;
                }

                BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
                if (btr != null) return btr.Name ?? "";
            }
            catch { }

            try
            {
                BlockTableRecord btr = tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                if (btr != null) return btr.Name ?? "";
            }
            catch { }

            return "";
        }

        /// <summary>
        /// DisplayCode wins when it normalises to non-blank text; otherwise Code is normalised and
        /// returned, so a DisplayCode of only spaces yields the Code. A null definition gives an
        /// empty string.
        /// </summary>
        private static string ResolveMarkerBlockName(SignDefinition definition)
        {
            if (definition == null) return "";

            string label = NormalizeBlockName(definition.DisplayCode);
            if (!string.IsNullOrWhiteSpace(label))
                return label;

            return NormalizeBlockName(definition.Code);
        }

        /// <summary>
        /// The rules file path is taken relative to the folder holding this assembly. A missing
        /// file returns null, while unreadable or invalid JSON makes the read or JObject.Parse
        /// throw to the caller.
        /// </summary>
        private static JObject LoadRulesJson()
        {
            string asmDir = Path.GetDirectoryName(typeof(CompositeBlockPlacementService).Assembly.Location) ?? "";
            string path = Path.Combine(asmDir, CompositeRulesPath);
            if (!File.Exists(path)) return null;

            string json = File.ReadAllText(path);
            return JObject.Parse(json);
        }

        /// <summary>
        /// Non-breaking spaces become ordinary spaces and a trailing .dwg is removed, e.g. "  Sign
        /// 1.1.dwg " gives "Sign 1.1". Path.GetFileNameWithoutExtension also drops any folder part,
        /// so "dir\X.dwg" gives "X"; names without .dwg keep any folder part.
        /// </summary>
        private static string NormalizeBlockName(string raw)
        {
            string value = (raw ?? "").Replace("\u00A0", " ").Trim();
            if (value.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                value = Path.GetFileNameWithoutExtension(value);
            }

            return value.Trim();
        }

        /// <summary>
        /// Works inside the caller's transaction and does not commit it. The returned count covers
        /// only block references whose scale was set, so it is 0 when updateBlockScale is false
        /// even if texts were moved. All four scale and height inputs are normalised through
        /// ProjectSettingsService first.
        /// </summary>
        public static int ApplyScaleInTransaction(
            Transaction tr,
            Database db,
            double oldSignScale,
            double newSignScale,
            double oldTextHeight,
            double newTextHeight,
            bool updateBlockScale,
            bool updateExistingTextHeights,
            bool preserveManualTextHeights)
        {
            int changed = 0;
            if (tr == null || db == null) return changed;

            oldSignScale = ProjectSettingsService.NormalizeSignScale(oldSignScale);
            newSignScale = ProjectSettingsService.NormalizeSignScale(newSignScale);
            oldTextHeight = ProjectSettingsService.NormalizeSignTextHeight(oldTextHeight);
            newTextHeight = ProjectSettingsService.NormalizeSignTextHeight(newTextHeight);
            // Ratio used to stretch stored offsets, e.g. old 1.0 and new 2.5 give 2.5. An old
            // scale at or below GeometryTolerance gives 1.0 instead of dividing by a near-zero
            // value.
            double scaleMul = oldSignScale <= GeometryTolerance ? 1.0 : newSignScale / oldSignScale;

            // Keyed by handle string, case-insensitively, because text markers refer to their
            // owner by its handle as a string.
            var blocksByHandle = new Dictionary<string, BlockReference>(StringComparer.OrdinalIgnoreCase);
            var linesByHandle = new Dictionary<string, Polyline>(StringComparer.OrdinalIgnoreCase);
            var labelIds = new List<Tuple<ObjectId, CompositeMarker>>();
            var picketIds = new List<Tuple<ObjectId, CompositeMarker>>();

            var spaceIds = new List<ObjectId> { SymbolUtilityServices.GetBlockModelSpaceId(db) };
            // The current space is scanned as well only when it is not model space, so no space is
            // visited twice.
            if (db.CurrentSpaceId != spaceIds[0]) spaceIds.Add(db.CurrentSpaceId);
            foreach (var spaceId in spaceIds)
            {
                BlockTableRecord space = tr.GetObject(spaceId, OpenMode.ForRead, false) as BlockTableRecord;
                if (space == null) continue;

                foreach (ObjectId id in space)
                {
                    Entity ent = null;
                    try
                    {
                        // Objects that throw on opening are skipped rather than aborting the
                        // rescale.
                        ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    }
                    catch { }
                    if (ent == null) continue;

                    BlockReference reference = ent as BlockReference;
                    CompositeMarker marker;
                    SignDefinition rule;
                    // A block recognised as a sign through its rule becomes an owner directly and
                    // skips the marker read below.
                    if (reference != null && TryResolveBlockMarker(tr, reference, out marker, out rule))
                    {
                        blocksByHandle[reference.Handle.ToString()] = reference;
                        continue;
                    }

                    // Entities without a composite marker are ignored; the rest are sorted by
                    // marker Kind, with picket and picket-note texts sharing one list.
                    if (!TryReadCompositeMarker(ent, out marker)) continue;
                    if (string.Equals(marker.Kind, BlockOwnerKind, StringComparison.OrdinalIgnoreCase))
                    {
                        BlockReference refEnt = ent as BlockReference;
                        if (refEnt != null) blocksByHandle[refEnt.Handle.ToString()] = refEnt;
                    }
                    else if (string.Equals(marker.Kind, LeaderOwnerKind, StringComparison.OrdinalIgnoreCase))
                    {
                        Polyline line = ent as Polyline;
                        if (line != null) linesByHandle[line.Handle.ToString()] = line;
                    }
                    else if (string.Equals(marker.Kind, LabelKind, StringComparison.OrdinalIgnoreCase))
                    {
                        labelIds.Add(Tuple.Create(id, marker));
                    }
                    else if (string.Equals(marker.Kind, PicketKind, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(marker.Kind, PicketNoteKind, StringComparison.OrdinalIgnoreCase))
                    {
                        picketIds.Add(Tuple.Create(id, marker));
                    }
                }
            }

            // First pass, read-only: offsets must be measured against owner anchors computed at
            // the old scale before any block is rescaled, because afterwards the old anchor could
            // no longer be derived from the drawing.
            var labelOffsets = new Dictionary<ObjectId, OffsetVector>();
            foreach (var item in labelIds)
            {
                CompositeMarker marker = item.Item2;
                if (marker == null || string.IsNullOrWhiteSpace(marker.OwnerHandle)) continue;
                BlockReference owner;
                // Texts whose owner handle is unknown, was not collected in these spaces, or
                // points to an erased block get no offset and are skipped again in the write pass.
                if (!blocksByHandle.TryGetValue(marker.OwnerHandle, out owner) || owner == null || owner.IsErased) continue;

                DBText text = null;
                try
                {
                    text = tr.GetObject(item.Item1, OpenMode.ForRead, false) as DBText;
                }
                catch { }
                if (text == null) continue;

                PlacementGeometry geometry;
                // Texts that carry stored placement geometry get no offset entry here; the write
                // pass then positions them through CalculateRelativeAnchor instead.
                if (TryReadPlacementGeometry(tr, text, out geometry)) continue;

                bool readableText = UsesReadableSignScale(db, text, oldSignScale);
                // The readable-text flag is passed so the old anchor matches how the text was laid
                // out at the old scale.
                Point3d ownerAnchor = CalculateCompositeLabelAnchor(db, owner, oldSignScale, oldTextHeight, readableText);
                double ownerRotation = NormalizeAngle(owner.Rotation);
                // The Rotation field holds the text's rotation relative to the owner's rotation.
                // The write pass adds it back to the new owner rotation.
                labelOffsets[item.Item1] = new OffsetVector
                {
                    Direction = GetTextAnchor(text) - ownerAnchor,
                    Rotation = NormalizeRotation(text.Rotation - ownerRotation)
                };
            }

            // Same measuring pass for picket and picket-note texts, whose owners are leader
            // polylines rather than blocks.
            var lineOffsets = new Dictionary<ObjectId, OffsetVector>();
            foreach (var item in picketIds)
            {
                CompositeMarker marker = item.Item2;
                if (marker == null || string.IsNullOrWhiteSpace(marker.OwnerHandle)) continue;
                Polyline owner;
                if (!linesByHandle.TryGetValue(marker.OwnerHandle, out owner) || owner == null || owner.IsErased) continue;

                DBText text = null;
                try
                {
                    text = tr.GetObject(item.Item1, OpenMode.ForRead, false) as DBText;
                }
                catch { }
                if (text == null) continue;

                PlacementGeometry geometry;
                if (TryReadPlacementGeometry(tr, text, out geometry)) continue;

                // Picket notes get a different anchor on the leader than picket texts, so the kind
                // is passed into the anchor calculation.
                bool isPicketNote = string.Equals(marker.Kind, PicketNoteKind, StringComparison.OrdinalIgnoreCase);
                bool readableText = UsesReadableSignScale(db, text, oldSignScale);
                double leaderRotation;
                // leaderRotation is the label's default rotation along the leader. The text's rotation is stored relative
                // to it, so it is restored against the leader direction rather than the block
                // rotation.
                Point3d ownerAnchor = CalculatePicketOwnerAnchor(db, owner, oldSignScale, oldTextHeight, isPicketNote, readableText, out leaderRotation);
                lineOffsets[item.Item1] = new OffsetVector
                {
                    Direction = GetTextAnchor(text) - ownerAnchor,
                    Rotation = NormalizeRotation(text.Rotation - leaderRotation)
                };
            }

            // Every collected sign block gets the same uniform X, Y and Z factor; nothing is
            // written when updateBlockScale is false.
            foreach (BlockReference reference in blocksByHandle.Values)
            {
                if (reference == null || reference.IsErased || !updateBlockScale) continue;
                BlockReference wRef = (BlockReference)tr.GetObject(reference.ObjectId, OpenMode.ForWrite, false);
                wRef.ScaleFactors = new Scale3d(newSignScale, newSignScale, newSignScale);
                wRef.RecordGraphicsModified(true);
                changed++;
            }

            // Write pass for labels; it repeats the owner checks because texts skipped in the
            // measuring pass still reach this loop.
            foreach (var item in labelIds)
            {
                CompositeMarker marker = item.Item2;
                BlockReference owner;
                if (marker == null || string.IsNullOrWhiteSpace(marker.OwnerHandle)) continue;
                if (!blocksByHandle.TryGetValue(marker.OwnerHandle, out owner) || owner == null || owner.IsErased) continue;

                DBText text = null;
                try
                {
                    text = tr.GetObject(item.Item1, OpenMode.ForWrite, false) as DBText;
                }
                catch { }
                if (text == null) continue;

                SignDefinition rule;
                // The text becomes the rule's marker name when PublicCode matches a rule,
                // otherwise PublicCode itself, and a fixed default text when PublicCode is blank.
                text.TextString = TryGetRule(marker.PublicCode, out rule) ? ResolveMarkerBlockName(rule) : (string.IsNullOrWhiteSpace(marker.PublicCode) ? "АПП" : marker.PublicCode);
                SignLabelService.NormalizePickerText(tr, db, text);
                // The per-text scale is read against the old height and scale so
                // ApplyHeightAndScale can tell values set by hand from project defaults.
                double itemSignScale = GetReadableSignScale(tr, db, text, oldTextHeight, oldSignScale);
                SignLabelService.ApplyHeightAndScale(text, newTextHeight, itemSignScale, false, updateExistingTextHeights, preserveManualTextHeights);
                // If the height ends up at or below tolerance, the project's new height is used
                // for the anchor calculation instead.
                double newItemHeight = text.Height > GeometryTolerance ? text.Height : newTextHeight;

                // The owner anchor is recomputed at the new scale and the text's actual new
                // height.
                Point3d ownerAnchor = CalculateCompositeLabelAnchor(db, owner, newSignScale, newItemHeight);
                double ownerRotation = NormalizeAngle(owner.Rotation);
                Point3d newAnchor;
                double newRotation;

                OffsetVector offsetInfo;
                if (labelOffsets.TryGetValue(item.Item1, out offsetInfo))
                {
                    // Worked example: a stored Direction of (2, 0) with scaleMul 2 puts the text
                    // at ownerAnchor + (4, 0), and its rotation becomes the owner's rotation plus
                    // the stored relative angle.
                    newAnchor = ownerAnchor + offsetInfo.Direction * scaleMul;
                    newRotation = ownerRotation + offsetInfo.Rotation;
                }
                else
                {
                    // Without a stored offset the position is derived from the text's geometry
                    // relative to the block's insertion point.
                    CalculateRelativeAnchor(tr, text, ownerAnchor, ownerRotation, owner.Position, scaleMul, out newAnchor, out newRotation);
                }

                // Layout is applied first, then the computed anchor and rotation, then the
                // readable-text adjustment against the owner, each working on the text as the
                // previous step left it.
                ApplyCompositeLabelLayout(db, text, owner, newSignScale, newTextHeight, itemSignScale, updateExistingTextHeights, preserveManualTextHeights);
                ApplyCompositeLabelAnchor(db, text, newAnchor, newRotation);
                PositionReadableSignTextAnchorFromOwner(tr, text, ownerAnchor, ownerRotation, owner.Position, newAnchor, newRotation, newTextHeight);
                text.RecordGraphicsModified(true);
            }

            // Write pass for picket texts, mirroring the label pass but measured along the leader.
            foreach (var item in picketIds)
            {
                CompositeMarker marker = item.Item2;
                Polyline owner;
                if (marker == null || string.IsNullOrWhiteSpace(marker.OwnerHandle)) continue;
                if (!linesByHandle.TryGetValue(marker.OwnerHandle, out owner) || owner == null || owner.IsErased) continue;

                DBText text = null;
                try
                {
                    text = tr.GetObject(item.Item1, OpenMode.ForWrite, false) as DBText;
                }
                catch { }
                if (text == null) continue;
                // Unlike labels, a picket text keeps its current string when the marker has no
                // PublicCode.
                if (!string.IsNullOrWhiteSpace(marker.PublicCode)) text.TextString = marker.PublicCode;
                SignLabelService.NormalizePickerText(tr, db, text);

                var isPicketNote = string.Equals(marker.Kind, PicketNoteKind, StringComparison.OrdinalIgnoreCase);
                double leaderRotation;
                double itemSignScale = GetReadableSignScale(tr, db, text, oldTextHeight, oldSignScale);
                SignLabelService.ApplyHeightAndScale(text, newTextHeight, itemSignScale, false, updateExistingTextHeights, preserveManualTextHeights);
                double newItemHeight = text.Height > GeometryTolerance ? text.Height : newTextHeight;
                // leaderRotation comes back from the anchor calculation and replaces the block
                // rotation as the base angle.
                Point3d ownerAnchor = CalculatePicketOwnerAnchor(db, owner, newSignScale, newItemHeight, isPicketNote, out leaderRotation);
                Point3d newAnchor;
                double newRotation;

                OffsetVector offsetInfo;
                if (lineOffsets.TryGetValue(item.Item1, out offsetInfo))
                {
                    newAnchor = ownerAnchor + offsetInfo.Direction * scaleMul;
                    // Same arithmetic as for labels: the scaled offset is added to the new anchor,
                    // and the stored angle is added to the leader's rotation.
                    newRotation = leaderRotation + offsetInfo.Rotation;
                }
                else
                {
                    // The fallback measures from the leader's first vertex, which serves as the
                    // owner position for pickets.
                    CalculateRelativeAnchor(tr, text, ownerAnchor, leaderRotation, owner.GetPoint3dAt(0), scaleMul, out newAnchor, out newRotation);
                }

                // Picket layout runs before the anchor is set, in the same order as for labels.
                ApplyPicketLabelLayout(db, text, owner, newSignScale, newTextHeight, isPicketNote, itemSignScale, updateExistingTextHeights, preserveManualTextHeights);
                ApplyCompositeLabelAnchor(db, text, newAnchor, newRotation);
                PositionReadableSignTextAnchorFromOwner(tr, text, ownerAnchor, leaderRotation, owner.GetPoint3dAt(0), newAnchor, newRotation, newTextHeight);
                text.RecordGraphicsModified(true);
            }

            return changed;
        }

        /// <summary>
        /// L and R each have their own text. Any other side value, or an empty side text, falls
        /// back to BlockName and then to Code.
        /// </summary>
        private static string SelectSideBlockName(SignDefinition rule, string side)
        {
            // Side matching ignores case and padding, so " l " selects LeftBlockName.
            string normalized = (side ?? "").Trim().ToUpperInvariant();
            if (normalized == "L" && !string.IsNullOrWhiteSpace(rule.LeftBlockName)) return rule.LeftBlockName;
            if (normalized == "R" && !string.IsNullOrWhiteSpace(rule.RightBlockName)) return rule.RightBlockName;
            if (!string.IsNullOrWhiteSpace(rule.BlockName)) return rule.BlockName;
            return rule.Code;
        }

        /// <summary>
        /// Tries to find the side geometrically from the document's current axis; any exception
        /// there leaves "?". Only when the result is neither L nor R is the user asked, with Enter
        /// meaning R. Returns false only when the prompt is cancelled or fails.
        /// </summary>
        private static bool PromptForSide(Database db, Editor ed, Point3d point, out string side)
        {
            side = "?";
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    ObjectId axisId;
                    if (DocStateStorage.TryGetCurrentAxis(db, tr, out axisId) && !axisId.IsNull && AxisStorage.IsAxis(axisId, tr))
                    {
                        int dirSign;
                        // A missing direction sign is treated as 1, meaning the axis is taken in
                        // its drawn direction.
                        if (!AxisStorage.TryGetDirSign(axisId, tr, out dirSign)) dirSign = 1;
                        side = GetSideOfAxis(tr, axisId, point, dirSign);
                    }
                    // The transaction is only read from; committing ends it normally.
                    tr.Commit();
                }
            }
            catch
            {
                side = "?";
            }

            if (IsValidSide(side)) return true;

            var opts = new PromptKeywordOptions("\nРЎС‚РѕСЂРѕРЅР° РѕСЃРё [L/R] <R>: ") { AllowNone = true };
            opts.Keywords.Add("L");
            opts.Keywords.Add("R");
            opts.Keywords.Default = "R";
            var res = ed.GetKeywords(opts);
            if (res.Status == PromptStatus.Keyword) { side = res.StringResult; return true; }
            if (res.Status == PromptStatus.None) { side = "R"; return true; }
            return false;
        }

        private static bool IsValidSide(string side)
        {
            string normalized = (side ?? "").Trim().ToUpperInvariant();
            return normalized == "L" || normalized == "R";
        }

        /// <summary>
        /// Returns L or R by the sign of the 2D cross product between the axis tangent at the
        /// closest point and the vector from there to the point. Example: tangent (1, 0) and offset
        /// (0, 1) give 1·1 − 0·0 = 1, so "L"; dirSign −1 flips the tangent and the answer. Results
        /// within 1e-9 of zero give "?".
        /// </summary>
        private static string GetSideOfAxis(Transaction tr, ObjectId axisId, Point3d point, int dirSign)
        {
            var curve = tr.GetObject(axisId, OpenMode.ForRead) as Curve;
            if (curve == null) return "?";

            // extend is false, so the closest point lies on the curve itself, not on its
            // extension.
            Point3d closest = curve.GetClosestPointTo(point, false);
            double param = curve.GetParameterAtPoint(closest);
            Vector3d tangent = curve.GetFirstDerivative(param);
            // A degenerate tangent is replaced by the X axis so GetNormal has a non-zero vector to
            // normalise.
            if (tangent.Length < 1e-9) tangent = Vector3d.XAxis;

            tangent = tangent.GetNormal() * dirSign;
            Vector3d toPoint = point - closest;
            double cross = tangent.X * toPoint.Y - tangent.Y * toPoint.X;
            if (cross > 1e-9) return "L";
            if (cross < -1e-9) return "R";
            return "?";
        }

        /// <summary>
        /// Runs in two phases inside one transaction: first collect sign block ids, then rebuild
        /// the labels of each. It commits once and returns how many signs were re-placed; if
        /// anything throws, the transaction is disposed without commit and all changes are rolled
        /// back.
        /// </summary>
        public static int RefreshAllLabels(Database db)
        {
            if (db == null) return 0;

            var refs = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var spaceIds = new List<ObjectId> { SymbolUtilityServices.GetBlockModelSpaceId(db) };
                if (db.CurrentSpaceId != spaceIds[0]) spaceIds.Add(db.CurrentSpaceId);
                foreach (var spaceId in spaceIds)
                {
                    BlockTableRecord space = tr.GetObject(spaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (space == null) continue;
                    foreach (ObjectId id in space)
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                        CompositeMarker marker;
                        SignDefinition rule;
                        if (br == null || br.IsErased) continue;
                        if (!TryResolveBlockMarker(tr, br, out marker, out rule)) continue;
                        // Keeps each block id only once in the list.
                        AddUniqueObjectId(refs, br.ObjectId);
                    }
                }

                var settings = ProjectSettingsService.Load(db, tr);
                double signScale = ProjectSettingsService.NormalizeSignScale(settings.SignScale);
                double textHeight = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);

                int count = 0;
                foreach (ObjectId refId in refs)
                {
                    BlockReference br = tr.GetObject(refId, OpenMode.ForRead, false) as BlockReference;
                    CompositeMarker marker;
                    SignDefinition rule;
                    // Markers are resolved again because the first loop only kept ids.
                    if (br == null || br.IsErased || !TryResolveBlockMarker(tr, br, out marker, out rule)) continue;

                    LeaderResult info = BuildMarkerParts(tr, db, br, marker);
                    // Signs whose parts do not include a leader are left untouched.
                    if (info.LeaderId.IsNull) continue;

                    var line = tr.GetObject(info.LeaderId, OpenMode.ForRead, false) as Polyline;
                    // At least two vertices are needed because placement works along the leader's
                    // direction.
                    if (line == null || line.IsErased || line.NumberOfVertices < 2) continue;

                    CompositeLayout layout;
                    // The stored layout is read from the block first and from the leader only when
                    // the block has none.
                    if (!TryReadPlacement(br, out layout) || layout == null)
                        TryReadPlacement(line, out layout);
                    AxisContext context = ResolveAxisInfo(rule, marker, layout);
                    // Without resolvable axis info, a context is rebuilt from the marker's own
                    // stored fields, with null strings replaced by empty ones.
                    if (context == null)
                    {
                        context = new AxisContext
                        {
                            SideCode = GetSideCode(rule, marker != null ? marker.BlockCode : ""),
                            AxisUid = marker != null ? AxisStorage.NormalizeAxisUid(marker.AxisUid) : "",
                            AxisKind = marker != null ? marker.AxisKind ?? "" : "",
                            AxisName = marker != null ? marker.AxisName ?? "" : "",
                            AxisHandle = marker != null ? marker.AxisHandle ?? "" : "",
                            PicketText = marker != null ? marker.PicketText ?? "" : "",
                            PicketNote = marker != null ? marker.PicketNote ?? "" : "",
                            Note = marker != null ? marker.Note ?? "" : "",
                        };
                    }

                    // The marker's BlockCode wins; otherwise the block's definition name is used.
                    string blockCode = marker != null && !string.IsNullOrWhiteSpace(marker.BlockCode)
                        ? marker.BlockCode
                        : GetBlockName(tr, br);

                    BlockReference wRef = (BlockReference)tr.GetObject(br.ObjectId, OpenMode.ForWrite, false);
                    Polyline wLine = (Polyline)tr.GetObject(line.ObjectId, OpenMode.ForWrite, false);
                    // The containing space is opened for write and handed to PlaceSignLabels; a
                    // non-record owner skips the sign without counting it.
                    BlockTableRecord owner = tr.GetObject(br.OwnerId, OpenMode.ForWrite, false) as BlockTableRecord;
                    if (owner == null) continue;

                    // The final true argument is passed through to PlaceSignLabels for this
                    // refresh run.
                    PlaceSignLabels(tr, db, owner, rule, blockCode, wRef, wLine, context, signScale, textHeight, true);
                    count++;
                }

                tr.Commit();
                return count;
            }
        }
    }
}
