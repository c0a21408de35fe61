using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;
using StationingPlugin;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// The labels of placed signs: a code label beside each sign of a post group (where the layout plan's
    /// CodeLabelPlacement puts it), and the master's picket text and picket note to the right of the group, each
    /// shown or hidden by the project settings. A label is a DBText with the extension-dictionary Xrecord
    /// SIGN_LABELS: (Text owner sign handle, Text kind CODE|PICKET|NOTE, Real x, Real y, Real height) where x, y
    /// and height are where and how high the label was last put automatically. A rebuild reuses the label of an
    /// owner and kind; a label that no longer stands at its stored point was moved by the user and stays put, and
    /// one whose height differs from the stored height was sized by hand.
    /// </summary>
    public static class SignLabelService
    {
        private const string LabelKey = "SIGN_LABELS";
        private const string LabelsStyleName = "SOLREDOR_LABELS";
        private const string CodeKind = "CODE";
        private const string PicketKind = "PICKET";
        private const string NoteKind = "NOTE";
        private const double Eps = 1e-6;

        private sealed class LabelRecord
        {
            public DBText Text;
            public string Owner;
            public string Kind;
            public Point3d AutoPoint;
            public double AutoHeight;
        }

        public static void RebuildAll(Database db, double drawingScale)
        {
            if (db == null) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Rebuild(tr, db, null, true);
                tr.Commit();
            }
        }

        /// <summary>The labels of the signs among, or linked to, the changed objects, and of erased owners.</summary>
        public static void RebuildForChangedObjects(Database db, ObjectId[] changedIds)
        {
            if (db == null || changedIds == null) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId id in changedIds)
                {
                    ObjectId signId = id;
                    if (id.IsNull || !id.IsValid || id.IsErased) continue;
                    MeasuredRef measured;
                    if (MeasuredStorage.TryReadMeasured(id, tr, out measured)) signId = measured.CalloutBlockId;
                    else if (tr.GetObject(id, OpenMode.ForRead) is DBText) signId = GetLabelOwner(tr, db, id);
                    SignData data;
                    if (SignDataService.TryRead(tr, signId, out data) && !string.IsNullOrWhiteSpace(data.PostGroupId))
                        groups.Add(data.PostGroupId.Trim());
                }
                Rebuild(tr, db, groups, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Re-places the labels after a scale or text height change, inside the caller's transaction. Hand-set
        /// heights (told apart by the height stored at the last automatic placement) stay unless the text height
        /// changed and they are not to be kept.
        /// </summary>
        public static void UpdateForPlacedSignsInTransaction(Transaction tr, Database db, double drawingScale, bool textHeightChanged,
            bool preserveManualTextHeights, double prevTextHeight)
        {
            if (tr == null || db == null) return;
            Rebuild(tr, db, null, !textHeightChanged || preserveManualTextHeights);
        }

        /// <summary>The sign a label belongs to; ObjectId.Null for any other text.</summary>
        internal static ObjectId GetLabelOwner(Transaction tr, Database db, ObjectId textId)
        {
            LabelRecord label;
            return tr.GetObject(textId, OpenMode.ForRead) is DBText text && TryReadLabel(tr, text, out label) ? ResolveHandle(db, label.Owner) : ObjectId.Null;
        }

        public static double GetSignTextHeight(double height)
        {
            return ProjectSettingsService.NormalizeSignTextHeight(height);
        }

        public static double GetDefaultSignTextHeight(double sizeCoeff)
        {
            return GetSignTextHeight(ProjectSettingsService.DefaultSignTextHeight * (sizeCoeff > Eps ? sizeCoeff : 1.0));
        }

        /// <summary>A usable text height: the given one, or the default for none.</summary>
        public static double ResolveTextHeight(double height)
        {
            return height > Eps ? height : ProjectSettingsService.DefaultSignTextHeight;
        }

        public static bool IsPicketDistanceText(string text)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf("м от ПК", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Puts the label on the labels text style, created when the drawing lacks it.</summary>
        public static void AssignToLabelsStyle(Transaction tr, Database db, DBText text)
        {
            if (tr == null || db == null || text == null) return;
            var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (!styles.Has(LabelsStyleName))
            {
                styles.UpgradeOpen();
                var style = new TextStyleTableRecord { Name = LabelsStyleName, FileName = "arial.ttf" };
                styles.Add(style);
                tr.AddNewlyCreatedDBObject(style, true);
            }
            text.TextStyleId = styles[LabelsStyleName];
        }

        /// <summary>Text trimmed (non-breaking spaces as spaces) and on the labels style.</summary>
        public static void NormalizePickerText(Transaction tr, Database db, DBText text)
        {
            if (text == null) return;
            text.TextString = (text.TextString ?? "").Replace('\u00A0', ' ').Trim();
            AssignToLabelsStyle(tr, db, text);
        }

        /// <summary>
        /// Gives a label its height: a new one always; an existing one only when existing heights are updated,
        /// and not when it was sized by hand (its height differs from <paramref name="oldHeight"/>) and hand-set
        /// heights are kept.
        /// </summary>
        public static void EnsureTextStyleRecord(DBText label, double height, double oldHeight, bool isNew,
            bool updateExistingTextHeights, bool preserveManualTextHeights)
        {
            if (label == null) return;
            if (!isNew && !updateExistingTextHeights) return;
            if (!isNew && preserveManualTextHeights && oldHeight > Eps && Math.Abs(label.Height - oldHeight) > Eps) return;
            label.Height = ResolveTextHeight(height);
        }

        /// <summary>
        /// Applies the new text height to a rescaled composite label; one whose height differs from the height its
        /// label state records it was given was sized by hand.
        /// </summary>
        public static void ApplyHeightAndScale(DBText text, double newTextHeight, double itemSignScale, bool isNew,
            bool updateExistingTextHeights, bool preserveManualTextHeights)
        {
            if (text == null) return;
            double givenHeight = CompositeBlockPlacementService.ApplyCompositeLabelHeight(text.Database.TransactionManager.TopTransaction, text.Database, text, newTextHeight, itemSignScale);
            EnsureTextStyleRecord(text, newTextHeight, givenHeight, isNew, updateExistingTextHeights, preserveManualTextHeights);
        }

        private static void Rebuild(Transaction tr, Database db, HashSet<string> onlyGroups, bool keepManualHeights)
        {
            ProjectSettings settings = ProjectSettingsService.Load(db, tr);
            double height = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

            // One pass over model space: the labels by owner and kind, and the sign blocks by group.
            var labels = new Dictionary<string, LabelRecord>(StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, List<KeyValuePair<BlockReference, SignData>>>(StringComparer.OrdinalIgnoreCase);
            var groupOfSign = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in space)
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                LabelRecord label;
                SignData data;
                if (obj is DBText text && TryReadLabel(tr, text, out label)) labels[label.Owner + "|" + label.Kind] = label;
                else if (obj is BlockReference br && SignDataService.TryRead(tr, id, out data) && !string.IsNullOrWhiteSpace(data.PostGroupId))
                {
                    string group = data.PostGroupId.Trim();
                    List<KeyValuePair<BlockReference, SignData>> members;
                    if (!groups.TryGetValue(group, out members)) groups[group] = members = new List<KeyValuePair<BlockReference, SignData>>();
                    members.Add(new KeyValuePair<BlockReference, SignData>(br, data));
                    groupOfSign[br.Handle.ToString()] = group;
                }
            }

            var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups.Where(g => onlyGroups == null || onlyGroups.Contains(g.Key)))
                foreach (var master in group.Value.Where(m => m.Value.IsMaster))
                    LabelGroup(tr, db, space, master.Key, master.Value, group.Value, settings, height, keepManualHeights, labels, kept);

            foreach (LabelRecord label in labels.Values)
            {
                if (kept.Contains(label.Owner + "|" + label.Kind)) continue;
                ObjectId owner = ResolveHandle(db, label.Owner);
                bool ownerLive = !owner.IsNull && !owner.IsErased;
                string group;
                bool inScope = onlyGroups == null || (ownerLive && groupOfSign.TryGetValue(label.Owner, out group) && onlyGroups.Contains(group));
                if (!ownerLive || inScope) ((DBText)tr.GetObject(label.Text.ObjectId, OpenMode.ForWrite)).Erase();
            }
        }

        private static void LabelGroup(Transaction tr, Database db, BlockTableRecord space, BlockReference master, SignData data,
            List<KeyValuePair<BlockReference, SignData>> members, ProjectSettings settings, double h, bool keepManualHeights, Dictionary<string, LabelRecord> labels, HashSet<string> kept)
        {
            double scale = Math.Abs(master.ScaleFactors.X) > Eps ? Math.Abs(master.ScaleFactors.X) : 1.0;
            SignLayoutPlan plan = SignLayoutGeometryService.BuildPlan(tr, db, master.BlockTableRecord, data, scale);
            var anchor = data.HasLayoutAnchor ? new Point3d(data.LayoutAnchorX, data.LayoutAnchorY, data.LayoutAnchorZ) : master.Position;
            double rotation = master.Rotation;
            double gap = h * 0.5;

            foreach (var member in members)
            {
                BlockReference block = member.Key;
                SignData signData = member.Value;
                SignLayoutPlanItem item = plan.Find(signData.IsMaster ? data.LayoutElementId : signData.LayoutElementId);
                if (item == null) continue;
                double x = item.X, y = item.Y - gap - h;
                var mode = TextHorizontalMode.TextLeft;
                switch (item.CodeLabelPlacement)
                {
                    case SignCodeLabelPlacement.BelowRight: x = item.X + item.Width * 0.5 + gap; break;
                    case SignCodeLabelPlacement.BelowLeft: x = item.X - item.Width * 0.5 - gap; mode = TextHorizontalMode.TextRight; break;
                    case SignCodeLabelPlacement.BelowCenter: mode = TextHorizontalMode.TextCenter; break;
                    case SignCodeLabelPlacement.AboveCenter: y = item.Y + item.Height + gap; mode = TextHorizontalMode.TextCenter; break;
                }
                string code = BlockService.GetDisplayCode(signData.Code) ?? "";
                Put(tr, db, space, labels, kept, block, CodeKind, code, PostGroupService.ToWorld(anchor, rotation, x, y), mode, rotation, h, keepManualHeights, settings.ShowSignCodes);
            }

            double right = plan.Items.Values.Max(i => i.X + i.Width * 0.5) + gap;
            double top = plan.Items.Values.Max(i => i.Y + i.Height);
            Put(tr, db, space, labels, kept, master, PicketKind, data.PicketText, PostGroupService.ToWorld(anchor, rotation, right, top - h),
                TextHorizontalMode.TextLeft, rotation, h, keepManualHeights, settings.ShowPicketage);
            Put(tr, db, space, labels, kept, master, NoteKind, data.PicketNote, PostGroupService.ToWorld(anchor, rotation, right, top - 2 * h - gap),
                TextHorizontalMode.TextLeft, rotation, h, keepManualHeights, IsPicketDistanceText(data.PicketNote) ? settings.ShowPicketDistance : settings.ShowAxisDistance);
        }

        private static void Put(Transaction tr, Database db, BlockTableRecord space, Dictionary<string, LabelRecord> labels, HashSet<string> kept,
            BlockReference owner, string kind, string textString, Point3d point, TextHorizontalMode mode, double rotation, double height,
            bool keepManualHeights, bool visible)
        {
            if (string.IsNullOrWhiteSpace(textString)) return;
            string ownerHandle = owner.Handle.ToString();
            kept.Add(ownerHandle + "|" + kind);

            LabelRecord record;
            DBText text;
            bool isNew = !labels.TryGetValue(ownerHandle + "|" + kind, out record);
            if (isNew)
            {
                if (!space.IsWriteEnabled) space.UpgradeOpen();
                text = new DBText { Layer = LayerService.LAYER_SIGNS };
                space.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
            }
            else
            {
                text = (DBText)tr.GetObject(record.Text.ObjectId, OpenMode.ForWrite);
            }

            text.TextString = textString;
            AssignToLabelsStyle(tr, db, text);
            bool manualHeight = !isNew && Math.Abs(text.Height - record.AutoHeight) > Eps;
            if (!(manualHeight && keepManualHeights)) text.Height = height;
            bool moved = !isNew && LabelPoint(text).DistanceTo(record.AutoPoint) > Eps;
            if (!moved)
            {
                text.HorizontalMode = mode;
                text.Rotation = rotation;
                if (mode == TextHorizontalMode.TextLeft) text.Position = point;
                else
                {
                    text.AlignmentPoint = point;
                    text.AdjustAlignment(db);
                }
            }
            text.Visible = visible;
            WriteLabel(tr, text, ownerHandle, kind, moved ? record.AutoPoint : point, manualHeight && keepManualHeights ? record.AutoHeight : height);
        }

        private static Point3d LabelPoint(DBText text)
        {
            return text.HorizontalMode == TextHorizontalMode.TextLeft ? text.Position : text.AlignmentPoint;
        }

        private static bool TryReadLabel(Transaction tr, DBText text, out LabelRecord label)
        {
            label = null;
            TypedValue[] v = XrecordStore.Read(tr, text, LabelKey);
            if (v == null || v.Length < 5) return false;
            label = new LabelRecord
            {
                Text = text,
                Owner = Convert.ToString(v[0].Value),
                Kind = Convert.ToString(v[1].Value),
                AutoPoint = new Point3d(Convert.ToDouble(v[2].Value), Convert.ToDouble(v[3].Value), 0),
                AutoHeight = Convert.ToDouble(v[4].Value)
            };
            return true;
        }

        private static void WriteLabel(Transaction tr, DBText text, string owner, string kind, Point3d autoPoint, double autoHeight)
        {
            XrecordStore.Write(tr, text, LabelKey,
                new TypedValue((int)DxfCode.Text, owner), new TypedValue((int)DxfCode.Text, kind),
                new TypedValue((int)DxfCode.Real, autoPoint.X), new TypedValue((int)DxfCode.Real, autoPoint.Y),
                new TypedValue((int)DxfCode.Real, autoHeight));
        }

        private static ObjectId ResolveHandle(Database db, string handle)
        {
            try { return db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0); }
            catch (Exception) { return ObjectId.Null; }
        }
    }
}
