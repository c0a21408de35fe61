using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace AutocadPlugin.Services.Cad
{
    public static partial class CompositeBlockPlacementService
    {
        // ── Composite markers ─────────────────────────────────────────────
        // A marker is the Xrecord CompositeBlockKey in the entity's extension dictionary: the version tag, then
        // PublicCode, BlockCode, Kind, OwnerHandle, AxisUid, AxisKind, AxisName, AxisHandle, Note, PicketText and
        // PicketNote, all as DxfCode.Text.

        /// <summary>
        /// Reads through the top transaction, as TryReadPlacement does. False, never a throw, for an entity without
        /// a marker; a true result always comes with a marker.
        /// </summary>
        private static bool TryReadCompositeMarker(Entity entity, out CompositeMarker marker)
        {
            marker = null;
            try
            {
                if (entity == null || entity.Database == null) return false;
                TypedValue[] values = XrecordStore.Read(entity.Database.TransactionManager.TopTransaction, entity, CompositeBlockKey);
                if (values == null || values.Length < 12) return false;

                int index = 1;
                marker = new CompositeMarker
                {
                    PublicCode = GetTypedValueString(values, index++),
                    BlockCode = GetTypedValueString(values, index++),
                    Kind = GetTypedValueString(values, index++),
                    OwnerHandle = GetTypedValueString(values, index++),
                    AxisUid = GetTypedValueString(values, index++),
                    AxisKind = GetTypedValueString(values, index++),
                    AxisName = GetTypedValueString(values, index++),
                    AxisHandle = GetTypedValueString(values, index++),
                    Note = GetTypedValueString(values, index++),
                    PicketText = GetTypedValueString(values, index++),
                    PicketNote = GetTypedValueString(values, index++)
                };
                return !string.IsNullOrWhiteSpace(marker.Kind);
            }
            catch
            {
                marker = null;
                return false;
            }
        }

        /// <summary>Writes or overwrites the entity's marker; a null axis leaves the axis fields empty.</summary>
        private static void WriteCompositeMarker(Transaction tr, Entity entity, string publicCode, string blockCode, string kind, string ownerHandle, AxisContext axis)
        {
            if (tr == null || entity == null) return;
            XrecordStore.Write(tr, entity, CompositeBlockKey,
                new TypedValue((int)DxfCode.Text, CurrentFormatVersion),
                new TypedValue((int)DxfCode.Text, publicCode ?? ""),
                new TypedValue((int)DxfCode.Text, blockCode ?? ""),
                new TypedValue((int)DxfCode.Text, kind ?? ""),
                new TypedValue((int)DxfCode.Text, ownerHandle ?? ""),
                new TypedValue((int)DxfCode.Text, axis == null ? "" : StationingPlugin.AxisStorage.NormalizeAxisUid(axis.AxisUid)),
                new TypedValue((int)DxfCode.Text, axis?.AxisKind ?? ""),
                new TypedValue((int)DxfCode.Text, axis?.AxisName ?? ""),
                new TypedValue((int)DxfCode.Text, axis?.AxisHandle ?? ""),
                new TypedValue((int)DxfCode.Text, axis?.Note ?? ""),
                new TypedValue((int)DxfCode.Text, axis?.PicketText ?? ""),
                new TypedValue((int)DxfCode.Text, axis?.PicketNote ?? ""));
        }

        private static void WriteCompositeAxisMetadata(Transaction tr, Polyline entity, string publicCode, string blockCode, string kind, string ownerHandle, AxisContext axis)
        {
            WriteCompositeMarker(tr, entity, publicCode, blockCode, kind, ownerHandle, axis);
        }

        /// <summary>The text at <paramref name="index"/>; "" for a missing value or index.</summary>
        private static string GetTypedValueString(TypedValue[] values, int index)
        {
            if (values == null || index < 0 || index >= values.Length || values[index].Value == null) return "";
            return Convert.ToString(values[index].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        // ── Label texts ───────────────────────────────────────────────────

        private static DBText GetOrCreateLabelText(Transaction tr, Database db, BlockTableRecord space, ObjectId labelId, string layer)
        {
            if (!labelId.IsNull && labelId.IsValid && !labelId.IsErased && tr.GetObject(labelId, OpenMode.ForWrite, false) is DBText existing)
            {
                return existing;
            }

            var label = new DBText { Layer = string.IsNullOrWhiteSpace(layer) ? DefaultLayer : layer };
            if (!space.IsWriteEnabled) space.UpgradeOpen();
            space.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);
            return label;
        }

        /// <summary>
        /// Returns the height the label was last given automatically (from its label state, else its current
        /// height); a new label, which has neither, gets <paramref name="height"/> now and returns it.
        /// </summary>
        internal static double ApplyCompositeLabelHeight(Transaction tr, Database db, DBText label, double height, double sizeCoeff)
        {
            PlacementGeometry geometry;
            if (TryReadPlacementGeometry(tr, label, out geometry) && geometry.TextHeight > GeometryTolerance) return geometry.TextHeight;
            if (!label.ExtensionDictionary.IsNull) return label.Height;
            label.Height = SignLabelService.ResolveTextHeight(height);
            return label.Height;
        }

        /// <summary>The code label's default anchor: centred over the block, half a text height above its top edge.</summary>
        private static Point3d GetSignLabelPositionWcs(Database db, BlockReference signRef, double sizeCoeff, double textHeight, bool rightJustified = false)
        {
            HorizontalExtent extent;
            double along = 0.0;
            if (TryGetRotatedBounds(signRef, out extent))
            {
                along = rightJustified ? extent.MaxX : extent.CenterX;
            }
            double top = ResolveLabelHeight(db, signRef, true);
            return signRef.Position
                + GetDirectionVector(signRef.Rotation) * along
                + GetPerpendicularDirection(signRef.Rotation) * (top + textHeight * HalfUnit);
        }

        private static Point3d GetPolylineLabelPositionWcs(Database db, Polyline axis, double sizeCoeff, double height, bool isNote, out double rotation)
        {
            return GetPolylineLabelPositionWcs(db, axis, sizeCoeff, height, isNote, false, out rotation);
        }

        /// <summary>
        /// The picket or note text's default anchor at the leader's base (its first vertex), along the first
        /// segment and turned to read upright: the picket half a text height above the line, the note below it.
        /// </summary>
        private static Point3d GetPolylineLabelPositionWcs(Database db, Polyline axis, double sizeCoeff, double height, bool isNote, bool rightJustified, out double rotation)
        {
            Point3d start = axis.GetPoint3dAt(0);
            Vector3d segment = axis.NumberOfVertices > 1 ? axis.GetPoint3dAt(1) - start : Vector3d.XAxis;
            rotation = segment.Length <= GeometryTolerance ? 0.0 : NormalizeAngle(Math.Atan2(segment.Y, segment.X));
            double side = isNote ? -(UnitOffset + HalfUnit) * height : HalfUnit * height;
            return start + GetDirectionVector(rotation) * (height * UnitOffset) + GetPerpendicularDirection(rotation) * side;
        }

        private static bool IsLabelRightJustified(Database db, DBText label, double sizeCoeff)
        {
            return label != null && label.HorizontalMode == TextHorizontalMode.TextRight;
        }

        /// <summary>The code label is centred over its sign.</summary>
        private static void ApplyCompositeLabelJustifyAutomatically(Database db, DBText label, BlockReference signRef, double sizeCoeff, double height, double oldHeight, bool updateExistingTextHeights, bool preserveManualTextHeights)
        {
            label.HorizontalMode = TextHorizontalMode.TextCenter;
            label.VerticalMode = TextVerticalMode.TextBase;
        }

        /// <summary>Picket and note texts start at their anchor on the leader.</summary>
        private static void ApplyCompositeLabelJustifyAutomatically(Database db, DBText label, Polyline axis, double sizeCoeff, double height, bool isNote, double oldHeight, bool updateExistingTextHeights, bool preserveManualTextHeights)
        {
            label.HorizontalMode = TextHorizontalMode.TextLeft;
            label.VerticalMode = TextVerticalMode.TextBase;
        }

        /// <summary>Writes the anchor that matches the label's justification (see GetTextAnchor) and its rotation.</summary>
        private static void ApplyTextPlacement(Database db, DBText label, Point3d position, double rotation)
        {
            label.Rotation = rotation;
            if (label.HorizontalMode == TextHorizontalMode.TextLeft && label.VerticalMode == TextVerticalMode.TextBase)
            {
                label.Position = position;
                return;
            }
            label.AlignmentPoint = position;
            label.AdjustAlignment(db);
        }

        private static void ApplyCompositeLabelAnchor(Database db, DBText text, Point3d anchor, double rotation)
        {
            ApplyTextPlacement(db, text, anchor, rotation);
        }

        private static void ApplyCompositeLabelLayout(Database db, DBText text, BlockReference owner, double newSignScale, double newTextHeight, double itemSignScale, bool updateExistingTextHeights, bool preserveManualTextHeights)
        {
            ApplyCompositeLabelJustifyAutomatically(db, text, owner, newSignScale, newTextHeight, text.Height, updateExistingTextHeights, preserveManualTextHeights);
        }

        private static void ApplyPicketLabelLayout(Database db, DBText text, Polyline owner, double newSignScale, double newTextHeight, bool isPicketNote, double itemSignScale, bool updateExistingTextHeights, bool preserveManualTextHeights)
        {
            ApplyCompositeLabelJustifyAutomatically(db, text, owner, newSignScale, newTextHeight, isPicketNote, text.Height, updateExistingTextHeights, preserveManualTextHeights);
        }

        /// <summary>
        /// A label already placed nearby can be reused: the linked one, else a text of the same kind whose marker
        /// names the same owner (or none) within a few text heights of <paramref name="position"/>.
        /// </summary>
        private static ObjectId FindReusableLabel(Transaction tr, Database db, BlockTableRecord space, ObjectId labelId, string kind, Point3d position, double sizeCoeff, string ownerHandle)
        {
            if (!labelId.IsNull && labelId.IsValid && !labelId.IsErased) return labelId;

            double radius = Math.Max(GeometryTolerance, SignLabelService.GetSignTextHeight(Math.Max(3.0, 8.0 * sizeCoeff)));
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                var text = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                CompositeMarker marker;
                if (text == null || !TryReadCompositeMarker(text, out marker)) continue;
                if (!string.Equals(marker.Kind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrWhiteSpace(marker.OwnerHandle) && !string.Equals(marker.OwnerHandle, ownerHandle, StringComparison.OrdinalIgnoreCase)) continue;
                if (GetTextAnchor(text).DistanceTo(position) <= radius) return id;
            }
            return ObjectId.Null;
        }

        /// <summary>An angle difference wrapped into (-π, π].</summary>
        private static double NormalizeAngleDelta(double angle)
        {
            while (angle <= -Math.PI) angle += DoubleScale * Math.PI;
            while (angle > Math.PI) angle -= DoubleScale * Math.PI;
            return angle;
        }

        private static double NormalizeRotation(double angle)
        {
            return NormalizeAngleDelta(angle);
        }

        // ── Label state ───────────────────────────────────────────────────
        // The Xrecord AppLabelStateKey in the label's extension dictionary: the version tag (Text), then as Real the
        // default anchor (x, y, z) and rotation, the owner's base point (x, y, z), the anchor and rotation the label
        // was given, and its text height. A label whose anchor differs from what was given was moved by the user.

        private static void CaptureCompositeLabelTextPosition(Transaction tr, DBText label, Point3d defaultPos, double defaultRot, Point3d ownerBase, Point3d actualPos, double actualRot, double height)
        {
            if (tr == null || label == null) return;
            XrecordStore.Write(tr, label, AppLabelStateKey,
                new TypedValue((int)DxfCode.Text, CurrentLabelStateVersion),
                new TypedValue((int)DxfCode.Real, defaultPos.X), new TypedValue((int)DxfCode.Real, defaultPos.Y), new TypedValue((int)DxfCode.Real, defaultPos.Z),
                new TypedValue((int)DxfCode.Real, defaultRot),
                new TypedValue((int)DxfCode.Real, ownerBase.X), new TypedValue((int)DxfCode.Real, ownerBase.Y), new TypedValue((int)DxfCode.Real, ownerBase.Z),
                new TypedValue((int)DxfCode.Real, actualPos.X), new TypedValue((int)DxfCode.Real, actualPos.Y), new TypedValue((int)DxfCode.Real, actualPos.Z),
                new TypedValue((int)DxfCode.Real, actualRot),
                new TypedValue((int)DxfCode.Real, height));
        }

        /// <summary>Reads the label state; a version-1 record reads as legacy.</summary>
        private static bool TryReadPlacementGeometry(Transaction tr, DBText text, out PlacementGeometry geometry)
        {
            geometry = null;
            try
            {
                TypedValue[] v = XrecordStore.Read(tr, text, AppLabelStateKey);
                string version = GetTypedValueString(v, 0);
                bool legacy = string.Equals(version, LegacyLabelStateVersion, StringComparison.Ordinal);
                if (v == null || v.Length < 13 || (!legacy && !string.Equals(version, CurrentLabelStateVersion, StringComparison.Ordinal))) return false;
                Func<int, double> d = i => Convert.ToDouble(v[i].Value, System.Globalization.CultureInfo.InvariantCulture);
                geometry = new PlacementGeometry
                {
                    DefaultAnchor = new Point3d(d(1), d(2), d(3)),
                    DefaultRotation = d(4),
                    OwnerBase = new Point3d(d(5), d(6), d(7)),
                    GivenAnchor = new Point3d(d(8), d(9), d(10)),
                    GivenRotation = d(11),
                    TextHeight = d(12),
                    IsLegacy = legacy
                };
                return true;
            }
            catch
            {
                geometry = null;
                return false;
            }
        }

        /// <summary>
        /// With a label state, the label keeps its offset from its stored default anchor (turned with the owner
        /// and scaled by <paramref name="scaleMul"/>) and its rotation relative to the default; without one, the
        /// outs are the defaults and the result is false.
        /// </summary>
        private static bool TryGetStoredTextPlacement(Transaction tr, DBText label, Point3d defaultPos, double defaultRot, Point3d ownerBase, double scaleMul, out Point3d restorePos, out double restoreRot)
        {
            restorePos = defaultPos;
            restoreRot = defaultRot;
            PlacementGeometry geometry;
            if (!TryReadPlacementGeometry(tr, label, out geometry)) return false;

            double turn = NormalizeAngleDelta(defaultRot - geometry.DefaultRotation);
            Vector3d offset = GetTextAnchor(label) - geometry.DefaultAnchor;
            var turned = new Vector3d(
                offset.X * Math.Cos(turn) - offset.Y * Math.Sin(turn),
                offset.X * Math.Sin(turn) + offset.Y * Math.Cos(turn),
                offset.Z);
            restorePos = defaultPos + turned * scaleMul;
            restoreRot = defaultRot + NormalizeAngleDelta(label.Rotation - geometry.DefaultRotation);
            return true;
        }

        private static void CalculateRelativeAnchor(Transaction tr, DBText text, Point3d ownerAnchor, double ownerRotation, Point3d ownerBase, double scaleMul, out Point3d newAnchor, out double newRotation)
        {
            TryGetStoredTextPlacement(tr, text, ownerAnchor, ownerRotation, ownerBase, scaleMul, out newAnchor, out newRotation);
        }

        /// <summary>
        /// After a rescale the label's new default and given placement are stored again; a label that kept a height
        /// other than the new one keeps the given height it had.
        /// </summary>
        private static void PositionReadableSignTextAnchorFromOwner(Transaction tr, DBText text, Point3d ownerAnchor, double ownerRotation, Point3d ownerBase, Point3d newAnchor, double newRotation, double newTextHeight)
        {
            double given = Math.Abs(text.Height - newTextHeight) > GeometryTolerance ? ApplyCompositeLabelHeight(tr, text.Database, text, newTextHeight, 0) : newTextHeight;
            CaptureCompositeLabelTextPosition(tr, text, ownerAnchor, ownerRotation, ownerBase, newAnchor, newRotation, given);
        }

        // ── Rescale ───────────────────────────────────────────────────────

        /// <summary>A right-justified label's anchor is measured from the owner's right edge.</summary>
        private static bool UsesReadableSignScale(Database db, DBText text, double signScale)
        {
            return IsLabelRightJustified(db, text, signScale);
        }

        /// <summary>The sign scale the text's height stands for: the old scale times its height over the old project height.</summary>
        private static double GetReadableSignScale(Transaction tr, Database db, DBText text, double oldTextHeight, double oldSignScale)
        {
            if (text == null || oldTextHeight <= GeometryTolerance || text.Height <= GeometryTolerance) return oldSignScale;
            return oldSignScale * text.Height / oldTextHeight;
        }

        private static Point3d CalculateCompositeLabelAnchor(Database db, BlockReference owner, double signScale, double textHeight, bool readableText = false)
        {
            return GetSignLabelPositionWcs(db, owner, signScale, textHeight, readableText);
        }

        private static Point3d CalculatePicketOwnerAnchor(Database db, Polyline owner, double signScale, double textHeight, bool isPicketNote, out double rotation)
        {
            return GetPolylineLabelPositionWcs(db, owner, signScale, textHeight, isPicketNote, out rotation);
        }

        private static Point3d CalculatePicketOwnerAnchor(Database db, Polyline owner, double signScale, double textHeight, bool isPicketNote, bool readableText, out double rotation)
        {
            return GetPolylineLabelPositionWcs(db, owner, signScale, textHeight, isPicketNote, readableText, out rotation);
        }
    }
}
