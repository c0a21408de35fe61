/*
 * Builds and maintains the DBText labels of a composite sign: a code label beside a block
 * reference, plus a picket label and a picket-note label along an axis polyline. PlaceSignLabels
 * finds the existing texts through the layout stored on the block reference, or looks for reusable
 * ones. It then sets each text's height, style, justification, position and visibility, and stamps
 * it with a composite marker holding its kind and owner handle. Finally it stores all three text
 * handles back with the block. The erase routines and the visibility pass find labels through that
 * marker or through the stored layout. Every method except ApplyLabelVisibility works inside a
 * transaction the caller has already opened.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace AutocadPlugin.Services.Cad
{
    public static partial class CompositeBlockPlacementService
    {
        /// <summary>Удаляет DBText составных маркеров заданного вида и владельца, кроме сохраняемого.</summary>
        private static void EraseCompositeLabels(Transaction tr, Database db, BlockTableRecord space, string kind, string ownerHandle, ObjectId keepObjectId, Point3d probePointWcs, double sizeCoeff)
        {
            if (tr == null || db == null || space == null || string.IsNullOrWhiteSpace(kind))
            {
                return;
            }
            // Only DBText entities whose composite marker matches both the kind and the owner
            // handle, compared case-insensitively, are erased. The text identified by keepObjectId
            // is always skipped, so the label that was just placed survives.
            foreach (ObjectId id in space)
            {
                if (id.IsNull || !id.IsValid || id.IsErased || id == keepObjectId)
                {
                    continue;
                }
                var text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                if (text == null || text.IsErased)
                {
                    continue;
                }
                CompositeMarker marker;
                if (!TryReadCompositeMarker(text, out marker) || marker == null)
                {
                    continue;
                }
                if (!string.Equals(marker.Kind, kind, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A blank ownerHandle matches nothing, so this loop never erases labels of unknown
                // ownership. A marker with no owner is compared as an empty string.
                if (string.IsNullOrWhiteSpace(ownerHandle) || !string.Equals(marker.OwnerHandle ?? "", ownerHandle, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Failures to upgrade or erase are swallowed, so one text that can't be opened for
                // write does not stop the rest of the scan.
                try
                {
                    if (!text.IsWriteEnabled)
                    {
                        text.UpgradeOpen();
                    }
                    if (!text.IsErased)
                    {
                        text.Erase();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Places or updates the sign-code label of signRef, then the picket and picket-note labels
        /// of the axis. It ends by storing the handles of all three texts with the block reference.
        /// </summary>
        private static void PlaceSignLabels(
            Transaction tr,
            Database db,
            BlockTableRecord space,
            SignDefinition sign,
            string blockName,
            BlockReference signRef,
            Polyline axis,
            AxisContext axisContext,
            double sizeCoeff,
            double height,
            bool alignToOwnerRotation = false)
        {
            if (tr == null || db == null || space == null || sign == null ||
                signRef == null || axis == null) return;

            // The requested height is normalized once here, and the normalized value is used for
            // every label placed below.
            height = ProjectSettingsService.NormalizeSignTextHeight(height);

            var settings = ProjectSettingsService.Load(db, tr);

            ObjectId oldCode, oldPicket, oldNote;
            // isEdit is true only when the block already has a stored layout whose label handle
            // resolves to a DBText. In that case the ids in the layout are reused as they are.
            bool isEdit = TryFindCompositeTexts(tr, db, signRef,
                out oldCode, out oldPicket, out oldNote);
            if (!isEdit)
            {
                // With alignToOwnerRotation set, the code looks for an existing unmarked-position
                // label to reuse. Otherwise stale texts are cleared twice, once by the handles in
                // the layout and once by a marker scan, so the whole label set is rebuilt.
                if (alignToOwnerRotation)
                {
                    oldCode = CreateBlockLabel(tr, db, space, ObjectId.Null, signRef, sizeCoeff, height);
                }
                else
                {
                    EraseCompositeMarkers(tr, db, signRef, axis);
                    EraseLinkedMarkers(tr, space, signRef, axis);
                    oldCode = ObjectId.Null;
                }
                // Picket and note ids are reset, so CreateLabel searches for reusable labels
                // instead of trusting handles from a layout whose label did not resolve.
                oldPicket = ObjectId.Null;
                oldNote = ObjectId.Null;
            }

            // This is computed before GetOrCreateLabelText, which returns a text either way. The
            // flag records whether a real label already existed. It drives the new-label argument
            // of EnsureTextStyleRecord and gates the offset recovery below.
            bool hasLabel = !oldCode.IsNull && oldCode.IsValid && !oldCode.IsErased;

            var label = GetOrCreateLabelText(
                tr, db, space, oldCode, signRef.Layer);
            // ApplyCompositeLabelHeight returns the height the text had before. That value is
            // passed to the style and justification calls so they can tell what changed.
            double oldHeight = ApplyCompositeLabelHeight(
                tr, db, label, height, sizeCoeff);

            label.TextString = ResolveMarkerBlockName(sign);
            SignLabelService.AssignToLabelsStyle(tr, db, label);
            SignLabelService.EnsureTextStyleRecord(label, height, oldHeight, !hasLabel, true, true);

            // When the label's height is effectively zero (at most GeometryTolerance), the
            // requested height is used, so the default position is still computed from a usable
            // height.
            double textHeight = label.Height > GeometryTolerance ? label.Height : height;
            Point3d placementPos = GetSignLabelPositionWcs(
                db, signRef, sizeCoeff, textHeight);
            double placementRot = NormalizeAngle(signRef.Rotation);

            Point3d restorePos;
            double restoreRot;
            // If no stored placement is found, and this is an align call on an existing label, the
            // user's offset is recovered from the label's current anchor relative to where a
            // default-height label would sit. For example, a default anchor of (10,5) and a label
            // anchor of (12,5) turn a new placement of (20,0) into (22,0).
            if (!TryGetStoredTextPlacement(
                    tr, label, placementPos, placementRot, signRef.Position, 1.0, out restorePos, out restoreRot)
                && alignToOwnerRotation
                && hasLabel)
            {
                bool rightJustified = IsLabelRightJustified(db, label, sizeCoeff);
                Point3d defaultAnchor = GetSignLabelPositionWcs(
                    db, signRef, sizeCoeff, SignLabelService.GetDefaultSignTextHeight(sizeCoeff), rightJustified);
                double signRotation = NormalizeAngle(signRef.Rotation);
                restorePos = placementPos + (GetTextAnchor(label) - defaultAnchor);
                // The rotation offset is the label's rotation minus the sign's, normalized as a
                // delta and then added to the new default rotation.
                restoreRot = placementRot + NormalizeAngleDelta(label.Rotation - signRotation);
            }

            // Justification is set first, and the restored position and rotation are then applied
            // on top of it.
            ApplyCompositeLabelJustifyAutomatically(
                db, label, signRef, sizeCoeff, height, oldHeight, true, true);
            ApplyTextPlacement(db, label, restorePos, restoreRot);

            label.Visible = IsLabelVisible(
                settings, LabelKind, label.TextString);
            label.RecordGraphicsModified(true);

            // Records the computed default placement, relative to the sign's insertion point,
            // together with the placement actually applied and the height.
            CaptureCompositeLabelTextPosition(
                tr, label, placementPos, placementRot, signRef.Position,
                restorePos, restoreRot, height);

            // The marker ties this text to the sign's handle with LabelKind. EraseCompositeLabels,
            // EraseLinkedMarkers and the visibility scan all identify labels by it.
            WriteCompositeMarker(tr, label, sign.Code, blockName, LabelKind,
                signRef.Handle.ToString(), axisContext);

            // A null axisContext yields empty strings, so both CreateLabel calls erase any old
            // picket and note texts and return ObjectId.Null.
            string picketText = axisContext == null ? "" : axisContext.PicketText ?? "";
            string picketNote = axisContext == null ? "" : axisContext.PicketNote ?? "";

            // The picket text is used only when there is no note. If a note exists, the picket
            // label gets "" and is removed, and the note label alone carries the text.
            ObjectId picketId = CreateLabel(
                tr, db, space, oldPicket, axis,
                string.IsNullOrWhiteSpace(picketNote) ? picketText : "", sizeCoeff, height,
                PicketKind, isEdit, alignToOwnerRotation, settings);
            ObjectId noteId = CreateLabel(
                tr, db, space, oldNote, axis,
                picketNote, sizeCoeff, height,
                PicketNoteKind, isEdit, alignToOwnerRotation, settings);

            // Absent picket or note labels are stored as ObjectId.Null alongside the label id.
            StoreCompositeWithLinks(tr, signRef, axis, sign.Code, blockName, axisContext,
                label.ObjectId, picketId, noteId);
        }

        /// <summary>
        /// Resolves the label, picket and note handles from the block's stored layout, accepting
        /// only DBText objects. It returns true only when the label resolves. Picket and note may
        /// still be Null when it returns true, and may be set even when it returns false.
        /// </summary>
        private static bool TryFindCompositeTexts(
            Transaction tr, Database db, BlockReference blockRef,
            out ObjectId labelId, out ObjectId picketId, out ObjectId noteId)
        {
            labelId = ObjectId.Null;
            picketId = ObjectId.Null;
            noteId = ObjectId.Null;
            CompositeLayout layout;
            if (tr == null || db == null || blockRef == null || !TryReadPlacement(blockRef, out layout) || layout == null)
                return false;
            labelId = GetObjectIdByHandle(tr, db, layout.LabelHandle, typeof(DBText));
            picketId = GetObjectIdByHandle(tr, db, layout.PicketHandle, typeof(DBText));
            noteId = GetObjectIdByHandle(tr, db, layout.PicketNoteHandle, typeof(DBText));
            return !labelId.IsNull;
        }

        /// <summary>Удаляет подписи кода знака и подписи пикета оси, привязанные к вставке и полилинии.</summary>
        private static void EraseLinkedMarkers(
            Transaction tr, BlockTableRecord space, BlockReference blockRef, Polyline axis)
        {
            if (tr == null || space == null || blockRef == null || axis == null) return;

            // The handles are compared as strings against each marker's owner field. Sign labels
            // are matched by the block's handle, and picket and note labels by the axis handle.
            string blockHandle = blockRef.Handle.ToString();
            string axisHandle = axis.Handle.ToString();
            // The ids are copied to a list before any text is erased, so the erase pass runs over
            // a fixed snapshot of the space.
            var ids = new List<ObjectId>();
            foreach (ObjectId id in space)
            {
                ids.Add(id);
            }
            foreach (ObjectId id in ids)
            {
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                DBText text = null;
                try
                {
                    text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                }
                catch { }
                if (text == null || text.IsErased) continue;

                // Texts without a readable marker keep erase as false and are never removed.
                bool erase = false;
                CompositeMarker marker;
                if (TryReadCompositeMarker(text, out marker) && marker != null)
                {
                    string owner = marker.OwnerHandle ?? "";
                    bool isSignLabel = string.Equals(marker.Kind, LabelKind, System.StringComparison.OrdinalIgnoreCase)
                        && string.Equals(owner, blockHandle, System.StringComparison.OrdinalIgnoreCase);
                    bool isAxisLabel = (string.Equals(marker.Kind, PicketKind, System.StringComparison.OrdinalIgnoreCase)
                            || string.Equals(marker.Kind, PicketNoteKind, System.StringComparison.OrdinalIgnoreCase))
                        && string.Equals(owner, axisHandle, System.StringComparison.OrdinalIgnoreCase);
                    erase = isSignLabel || isAxisLabel;
                }
                if (erase)
                {
                    try
                    {
                        if (!text.IsWriteEnabled)
                        {
                            text.UpgradeOpen();
                        }
                        if (!text.IsErased)
                        {
                            text.Erase();
                        }
                    }
                    catch { }
                }
            }
        }

        private static void EraseCompositeMarkers(
            Transaction tr, Database db, BlockReference blockRef, Polyline axis)
        {
            if (tr == null || db == null || blockRef == null || axis == null) return;
            // The layout is found from the block and axis pair. Each handle missing from it is
            // skipped by EraseTextByHandle.
            CompositeLayout layout = FindPlacement(blockRef, axis);
            if (layout == null) return;
            EraseTextByHandle(tr, db, layout.LabelHandle);
            EraseTextByHandle(tr, db, layout.PicketHandle);
            EraseTextByHandle(tr, db, layout.PicketNoteHandle);
        }

        private static void EraseTextByHandle(Transaction tr, Database db, string handleStr)
        {
            if (tr == null || db == null || string.IsNullOrWhiteSpace(handleStr)) return;
            try
            {
                long handleValue;
                // Handles are stored as hexadecimal strings; for example, "1A3" parses to 419. A
                // string that doesn't parse leaves the database untouched.
                if (!long.TryParse(handleStr,
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out handleValue))
                    return;
                var id = db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(handleValue), 0);
                // Objects that are not DBText are left alone. An exception from an unknown handle
                // or a failed open is swallowed.
                if (tr.GetObject(id, OpenMode.ForWrite, false) is DBText text && !text.IsErased)
                    text.Erase();
            }
            catch { }
        }

        /// <summary>Точка привязки текста: точка выравнивания для невыровненного влево по базовой линии, иначе позиция.</summary>
        private static Point3d GetTextAnchor(DBText text)
        {
            // A null text yields the origin rather than throwing.
            if (text == null) return Point3d.Origin;
            try
            {
                // Any justification other than left-baseline anchors the text at AlignmentPoint,
                // so that point is returned. If reading it throws, Position is used instead.
                if (text.HorizontalMode != TextHorizontalMode.TextLeft
                    || text.VerticalMode != TextVerticalMode.TextBase)
                {
                    return text.AlignmentPoint;
                }
            }
            catch { }
            return text.Position;
        }

        /// <summary>
        /// Places or updates one picket or note label on the axis and returns its id. It returns
        /// ObjectId.Null after erasing any previous text when the text is blank, which is how a
        /// picket or note label disappears.
        /// </summary>
        private static ObjectId CreateLabel(
            Transaction tr,
            Database db,
            BlockTableRecord space,
            ObjectId labelId,
            Polyline axis,
            string text,
            double sizeCoeff,
            double height,
            string kind,
            bool isEdit = false,
            bool alignToOwnerRotation = false,
            ProjectSettings settings = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                if (!labelId.IsNull && labelId.IsValid && !labelId.IsErased)
                {
                    try
                    {
                        var old = tr.GetObject(labelId, OpenMode.ForWrite, false) as DBText;
                        if (old != null && !old.IsErased)
                        {
                            old.Erase();
                        }
                    }
                    catch { }
                }
                return ObjectId.Null;
            }

            // The kind is compared case-insensitively, and it selects the note variant of the
            // polyline label position.
            bool isNote = string.Equals(kind, PicketNoteKind, System.StringComparison.OrdinalIgnoreCase);
            double placementRot;
            // This first position uses the requested height and serves only as the search point
            // for FindReusableLabel. It is recomputed once the label's real height is known.
            Point3d placementPos = GetPolylineLabelPositionWcs(db, axis, sizeCoeff, height, isNote, out placementRot);
            string ownerHandle = axis != null ? axis.Handle.ToString() : "";
            // In edit mode the id from the layout is kept as is. Otherwise a nearby label of this
            // kind owned by the axis may be reused.
            if (!isEdit)
            {
                labelId = FindReusableLabel(tr, db, space, labelId, kind, placementPos, sizeCoeff, ownerHandle);
            }

            bool hasLabel = !labelId.IsNull && labelId.IsValid && !labelId.IsErased;
            var label = GetOrCreateLabelText(tr, db, space, labelId, axis != null ? axis.Layer : DefaultLayer);
            double oldHeight = ApplyCompositeLabelHeight(tr, db, label, height, sizeCoeff);
            label.TextString = text;
            SignLabelService.AssignToLabelsStyle(tr, db, label);
            SignLabelService.EnsureTextStyleRecord(label, height, oldHeight, !hasLabel, true, true);

            double textHeight = label.Height > GeometryTolerance ? label.Height : height;
            placementPos = GetPolylineLabelPositionWcs(db, axis, sizeCoeff, textHeight, isNote, out placementRot);
            // Stored placements for axis labels are measured relative to the polyline's first
            // vertex.
            Point3d axisStart = axis.GetPoint3dAt(0);

            Point3d restorePos;
            double restoreRot;
            if (!TryGetStoredTextPlacement(
                    tr, label, placementPos, placementRot, axisStart, 1.0, out restorePos, out restoreRot)
                && alignToOwnerRotation
                && hasLabel)
            {
                // Same offset recovery as for the sign label, except that the rotation delta is
                // taken against the default rotation returned for the polyline position.
                bool rightJustified = IsLabelRightJustified(db, label, sizeCoeff);
                double defaultRot;
                Point3d defaultAnchor = GetPolylineLabelPositionWcs(
                    db, axis, sizeCoeff, SignLabelService.GetDefaultSignTextHeight(sizeCoeff), isNote, rightJustified, out defaultRot);
                restorePos = placementPos + (GetTextAnchor(label) - defaultAnchor);
                restoreRot = placementRot + NormalizeAngleDelta(label.Rotation - defaultRot);
            }

            ApplyCompositeLabelJustifyAutomatically(
                db, label, axis, sizeCoeff, height, isNote, oldHeight, true, true);
            ApplyTextPlacement(db, label, restorePos, restoreRot);
            label.Visible = IsLabelVisible(settings, kind, text);
            label.RecordGraphicsModified(true);
            CaptureCompositeLabelTextPosition(
                tr, label, placementPos, placementRot, axisStart,
                restorePos, restoreRot, height);
            // For axis labels, the marker stores the label text itself in the code field, an empty
            // block name, and the axis handle as owner.
            WriteCompositeMarker(tr, label, text, "", kind, axis.Handle.ToString(), null);
            // After a fresh placement, other texts of the same kind owned by this axis are erased,
            // so only one picket or note label per kind remains.
            if (!isEdit)
            {
                EraseCompositeLabels(tr, db, space, kind, axis.Handle.ToString(), label.ObjectId, placementPos, sizeCoeff);
            }
            return label.ObjectId;
        }

        /// <summary>
        /// Creates nothing itself: it returns whatever FindReusableLabel finds near the default
        /// sign-label position, possibly Null. PlaceSignLabels then passes that id to
        /// GetOrCreateLabelText.
        /// </summary>
        private static ObjectId CreateBlockLabel(
            Transaction tr,
            Database db,
            BlockTableRecord space,
            ObjectId labelId,
            BlockReference br,
            double sizeCoeff,
            double height)
        {
            Point3d position = GetSignLabelPositionWcs(db, br, sizeCoeff, height);
            string ownerHandle = br != null ? br.Handle.ToString() : "";
            return FindReusableLabel(tr, db, space, labelId, LabelKind, position, sizeCoeff, ownerHandle);
        }

        /// <summary>
        /// Always appends a new DBText, with no reuse and no erasing of older labels. The height
        /// comes from project settings rather than from a parameter.
        /// </summary>
        private static void CreatePolylineLabel(
            Transaction tr,
            Database db,
            BlockTableRecord space,
            Polyline axis,
            string text,
            double sizeCoeff,
            string kind)
        {
            if (tr == null || db == null || space == null || axis == null || string.IsNullOrWhiteSpace(text))
                return;

            var settings = ProjectSettingsService.Load(db, tr);
            double height = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);
            bool isNote = string.Equals(kind, PicketNoteKind, System.StringComparison.OrdinalIgnoreCase);

            var label = new DBText { TextString = text };
            label.Layer = axis.Layer;
            space.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);
            SignLabelService.AssignToLabelsStyle(tr, db, label);
            // The settings height is passed as both the new and the old height here, since the
            // text has no previous height.
            ApplyCompositeLabelJustifyAutomatically(
                db, label, axis, sizeCoeff, height, isNote, height, true, true);
            label.Visible = IsLabelVisible(settings, kind, text);
            label.RecordGraphicsModified(true);

            double rotation;
            Point3d position = GetPolylineLabelPositionWcs(db, axis, sizeCoeff, height, isNote, out rotation);
            label.Height = SignLabelService.ResolveTextHeight(height);
            ApplyTextPlacement(db, label, position, rotation);
            // The default and the applied placement are the same values, so the recorded offset is
            // zero.
            CaptureCompositeLabelTextPosition(
                tr, label, position, rotation, axis.GetPoint3dAt(0),
                position, rotation, height);
            WriteCompositeMarker(tr, label, text, "", kind, axis.Handle.ToString(), null);
        }

        /// <summary>
        /// Opens and commits its own transaction and returns how many texts had their visibility
        /// changed.
        /// </summary>
        public static int ApplyLabelVisibility(Database db)
        {
            if (db == null) return 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var settings = ProjectSettingsService.Load(db, tr);
                int changed = ApplyVisibilityToDatabase(tr, db, settings);
                tr.Commit();
                return changed;
            }
        }

        internal static int ApplyVisibilityToDatabase(Transaction tr, Database db, ProjectSettings settings)
        {
            if (tr == null || db == null) return 0;
            if (settings == null)
            {
                // A null settings object is replaced by the project settings loaded from the
                // database.
                settings = ProjectSettingsService.Load(db, tr);
            }

            int changed = 0;
            var visitedSpaces = new HashSet<ObjectId>();
            // Model space and the current space are both processed. The set skips the second one
            // when the current space is model space.
            foreach (ObjectId spaceId in new[] { SymbolUtilityServices.GetBlockModelSpaceId(db), db.CurrentSpaceId })
            {
                if (spaceId.IsNull || !visitedSpaces.Add(spaceId)) continue;
                var space = tr.GetObject(spaceId, OpenMode.ForRead, false) as BlockTableRecord;
                if (space == null) continue;

                // Texts reached through block layouts are recorded in handled, so the following
                // scan only adjusts marked texts that no layout references.
                var handled = new HashSet<ObjectId>();
                changed += ApplyVisibilityToBlock(tr, db, space, settings, handled);
                foreach (ObjectId id in space)
                {
                    if (id.IsNull || !id.IsValid || id.IsErased || handled.Contains(id)) continue;
                    var text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                    if (text == null || text.IsErased) continue;
                    CompositeMarker marker;
                    if (!TryReadCompositeMarker(text, out marker) || marker == null) continue;
                    bool visible = IsLabelVisible(settings, marker.Kind, text.TextString);
                    if (text.Visible != visible)
                    {
                        // The text is opened for write only when its visibility actually has to
                        // change.
                        text.UpgradeOpen();
                        text.Visible = visible;
                        text.RecordGraphicsModified(true);
                        changed++;
                    }
                }
            }
            return changed;
        }

        private static int ApplyVisibilityToBlock(
            Transaction tr, Database db, BlockTableRecord space, ProjectSettings settings, HashSet<ObjectId> handled)
        {
            if (tr == null || db == null || space == null || handled == null) return 0;

            int changed = 0;
            foreach (ObjectId id in space)
            {
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                CompositeLayout layout;
                if (br == null || br.IsErased || !TryReadPlacement(br, out layout) || layout == null) continue;

                string blockHandle = br.Handle.ToString();
                changed += ApplyVisibilityToText(tr, db, layout.LabelHandle, LabelKind, blockHandle, layout.PublicCode, layout.BlockCode, settings, handled);
                // Picket and note texts are attributed to the layout's LeaderHandle, not to the
                // block's handle.
                changed += ApplyVisibilityToText(tr, db, layout.PicketHandle, PicketKind, layout.LeaderHandle, layout.PicketText, "", settings, handled);
                changed += ApplyVisibilityToText(tr, db, layout.PicketNoteHandle, PicketNoteKind, layout.LeaderHandle, layout.PicketNote, "", settings, handled);
            }
            return changed;
        }

        private static int ApplyVisibilityToText(
            Transaction tr,
            Database db,
            string handle,
            string kind,
            string ownerHandle,
            string publicCode,
            string blockCode,
            ProjectSettings settings,
            HashSet<ObjectId> handled)
        {
            ObjectId id = GetObjectIdByHandle(tr, db, handle, typeof(DBText));
            // A text already handled returns 0, so a text referenced by several layouts is counted
            // only once.
            if (id.IsNull || !handled.Add(id)) return 0;

            DBText text;
            try
            {
                // The text is opened for write up front, since it may receive a marker as well as
                // a visibility change. An open failure counts as no change.
                text = tr.GetObject(id, OpenMode.ForWrite, false) as DBText;
            }
            catch
            {
                return 0;
            }
            if (text == null || text.IsErased) return 0;

            CompositeMarker marker;
            // A text without a marker gets one built from the layout data, so later marker scans
            // can identify it.
            if (!TryReadCompositeMarker(text, out marker) || marker == null)
            {
                WriteCompositeMarker(tr, text, publicCode, blockCode, kind, ownerHandle, null);
            }

            bool visible = IsLabelVisible(settings, kind, text.TextString);
            // Only an actual change is counted; a text already in the right state returns 0.
            if (text.Visible == visible) return 0;
            text.Visible = visible;
            text.RecordGraphicsModified(true);
            return 1;
        }

        private static bool IsLabelVisible(ProjectSettings settings, string kind, string text)
        {
            // Null settings and unknown kinds both leave labels visible.
            if (settings == null) return true;
            if (string.Equals(kind, LabelKind, System.StringComparison.OrdinalIgnoreCase))
            {
                return settings.ShowSignCodes;
            }
            if (string.Equals(kind, PicketKind, System.StringComparison.OrdinalIgnoreCase))
            {
                return settings.ShowPicketage;
            }
            if (string.Equals(kind, PicketNoteKind, System.StringComparison.OrdinalIgnoreCase))
            {
                // Note texts are split by content: text recognized as a picket distance follows
                // ShowPicketDistance, and any other text follows ShowAxisDistance.
                if (!SignLabelService.IsPicketDistanceText(text))
                {
                    return settings.ShowAxisDistance;
                }
                return settings.ShowPicketDistance;
            }
            return true;
        }
    }
}
