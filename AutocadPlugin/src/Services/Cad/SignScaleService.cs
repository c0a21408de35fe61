/*
 * Stores the per-drawing sign settings and, when the scale or text height actually changes, pushes
 * the new values onto placed sign blocks, post groups, composite blocks and labels inside one
 * locked transaction. The shorter overloads take any omitted flags from the stored settings and
 * delegate to the full ApplyProjectSettings. That method compares normalized old and new values,
 * saves the settings, runs only the update passes the changes call for, and commits. It
 * regenerates the view only when a value other than the leader flag differed. An exception before
 * Commit leaves the drawing unchanged and comes back as error text.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;
using AutocadPlugin.Models;

namespace AutocadPlugin.Services.Cad
{
    public static class SignScaleService
    {
        /// <summary>
        /// With no document this returns the default scale without reading settings; otherwise the stored scale
        /// passes through NormalizeSignScale.
        /// </summary>
        public static double GetProjectScale(Document doc)
        {
            if (doc == null) return ProjectSettingsService.DefaultSignScale;
            return ProjectSettingsService.NormalizeSignScale(
                ProjectSettingsService.Load(doc).SignScale);
        }

        /// <summary>
        /// Scale and text height come back normalized; every other field is returned as loaded.
        /// </summary>
        public static ProjectSettings GetProjectSettings(Document doc)
        {
            ProjectSettings settings = ProjectSettingsService.Load(doc);
            settings.SignScale = ProjectSettingsService.NormalizeSignScale(settings.SignScale);
            settings.SignTextHeight = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);
            return settings;
        }

        /// <summary>
        /// Changes only the scale. Text height, label toggles and the leader flag come from the
        /// stored settings, and manual text heights are always preserved.
        /// </summary>
        public static bool ApplyProjectScale(Document doc, double requestedScale, out int updatedCount, out string error)
        {
            ProjectSettings current = GetProjectSettings(doc);
            return ApplyProjectSettings(doc, requestedScale, current.SignTextHeight, true,
                current.ShowSignCodes, current.ShowPicketage, current.ShowAxisDistance, current.ShowPicketDistance,
                current.PerpendicularLeader, out updatedCount, out error);
        }

        /// <summary>
        /// Replaces scale, text height and the manual-height choice but keeps the stored label
        /// toggles and leader flag.
        /// </summary>
        public static bool ApplyProjectSettings(Document doc, double requestedScale, double requestedTextHeight,
            bool preserveManualTextHeights, out int updatedCount, out string error)
        {
            ProjectSettings current = GetProjectSettings(doc);
            return ApplyProjectSettings(doc, requestedScale, requestedTextHeight, preserveManualTextHeights,
                current.ShowSignCodes, current.ShowPicketage, current.ShowAxisDistance, current.ShowPicketDistance,
                current.PerpendicularLeader, out updatedCount, out error);
        }

        /// <summary>
        /// Only the leader flag is taken from the stored settings here.
        /// </summary>
        public static bool ApplyProjectSettings(Document doc, double requestedScale, double requestedTextHeight,
            bool preserveManualTextHeights, bool showSignCodes, bool showPicketage,
            bool showAxisDistance, bool showPicketDistance, out int updatedCount, out string error)
        {
            ProjectSettings current = GetProjectSettings(doc);
            return ApplyProjectSettings(doc, requestedScale, requestedTextHeight, preserveManualTextHeights,
                showSignCodes, showPicketage, showAxisDistance, showPicketDistance,
                current.PerpendicularLeader, out updatedCount, out error);
        }

        public static bool ApplyProjectSettings(Document doc, double requestedScale, double requestedTextHeight,
            bool preserveManualTextHeights, bool showSignCodes, bool showPicketage,
            bool showAxisDistance, bool showPicketDistance, bool perpendicularLeader,
            out int updatedCount, out string error)
        {
            // Both out values are set first so the early return and the catch path report a count
            // of 0.
            updatedCount = 0;
            error      = null;
            if (doc == null) { error = "Нет активного чертежа."; return false; }

            Database db = doc.Database;
            // The requested values are normalized before the comparison below, so a request that
            // normalizes to the stored value counts as unchanged.
            double scale = ProjectSettingsService.NormalizeSignScale(requestedScale);
            double textHeight = ProjectSettingsService.NormalizeSignTextHeight(requestedTextHeight);
            double prevScale = 1.0;
            double prevTextHeight = 1.0;
            bool settingsChanged = false;

            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ProjectSettings settings = ProjectSettingsService.Load(db, tr);
                        prevScale = ProjectSettingsService.NormalizeSignScale(settings.SignScale);
                        prevTextHeight = ProjectSettingsService.NormalizeSignTextHeight(settings.SignTextHeight);
                        // Scale uses an absolute tolerance of 1e-6. Text height uses the larger of
                        // 1e-6 and one millionth of the old height: with an old height of 2500 the
                        // tolerance is 0.0025, so a request of 2500.001 is treated as unchanged.
                        bool scaleChanged = Math.Abs(scale - prevScale) > 1e-6;
                        bool textHeightChanged = Math.Abs(textHeight - prevTextHeight) > Math.Max(1e-6, Math.Abs(prevTextHeight) * 1e-6);
                        // Sign label toggles alone don't need to rescale entities,
                        // but do need a regen.
                        bool labelTogglesChanged =
                            settings.ShowSignCodes != showSignCodes ||
                            settings.ShowPicketage != showPicketage ||
                            settings.ShowAxisDistance != showAxisDistance ||
                            settings.ShowPicketDistance != showPicketDistance;
                        // PerpendicularLeader is left out, so changing only the leader saves it
                        // but runs no update pass and no regen.
                        settingsChanged = scaleChanged || textHeightChanged || labelTogglesChanged;

                        settings.SignScale = scale;
                        settings.SignTextHeight = textHeight;
                        settings.ShowSignCodes = showSignCodes;
                        settings.ShowPicketage = showPicketage;
                        settings.ShowAxisDistance = showAxisDistance;
                        settings.ShowPicketDistance = showPicketDistance;
                        settings.PerpendicularLeader = perpendicularLeader;
                        // The save is part of the transaction, so it is written only if Commit is
                        // reached.
                        ProjectSettingsService.Save(db, tr, settings);

                        if (scaleChanged)
                        {
                            // Every indexed sign is visited, and erased or non-block entries are
                            // skipped; masters are collected for the post passes that follow.
                            SignScaleDrawingIndex index = SignScaleDrawingIndex.Load(tr, db);
                            var masters = new List<Tuple<ObjectId, SignData>>();

                            foreach (KeyValuePair<ObjectId, SignData> pair in index.GetSignData())
                            {
                                BlockReference br = tr.GetObject(pair.Key, OpenMode.ForRead, false) as BlockReference;
                                if (br == null || br.IsErased) continue;

                                // The block is opened for write only after the checks, so skipped
                                // entries are never opened for write.
                                BlockReference writableBr = (BlockReference)tr.GetObject(br.ObjectId, OpenMode.ForWrite);
                                // The scale is set absolutely, not multiplied by the ratio: with a
                                // new scale of 2, blocks at 1 and at 0.5 both end at 2.
                                writableBr.ScaleFactors = new Scale3d(scale, scale, scale);
                                writableBr.RecordGraphicsModified(true);
                                updatedCount++;

                                if (pair.Value.IsMaster)
                                    masters.Add(Tuple.Create(br.ObjectId, pair.Value));
                            }

                            // Masters with several posts or a coded slave get a full group rebuild
                            // at the new scale; the rest are refreshed together in one batch call.
                            var singlePostMasters = new List<ObjectId>();
                            foreach (Tuple<ObjectId, SignData> item in masters)
                            {
                                if (HasCodeSlaves(item.Item2))
                                {
                                    PostGroupService.ApplyGroupInTransaction(tr, db,
                                        item.Item1, item.Item2, scale, null, index, null);
                                }
                                else
                                {
                                    singlePostMasters.Add(item.Item1);
                                }
                            }

                            SignPostGraphicsService.RefreshSinglePostsForScaleInTransaction(
                                tr, db, singlePostMasters, index);
                        }

                        if (scaleChanged || textHeightChanged)
                        {
                            // The composite pass receives old and new values together with which
                            // of them changed, and the number of blocks it updates is added to
                            // updatedCount.
                            updatedCount += CompositeBlockPlacementService
                                .ApplyScaleInTransaction(tr, db, prevScale, scale, prevTextHeight, textHeight,
                                    scaleChanged, textHeightChanged, preserveManualTextHeights);
                        }

                        if (scaleChanged || textHeightChanged || labelTogglesChanged)
                        {
                            // drawingScale: ratio of the new sign scale to the
                            // previous one; 1.0 when the scale is unchanged.
                            double drawingScale = (scaleChanged && prevScale > 1e-6)
                                ? scale / prevScale : 1.0;
                            // Visibility comes from the settings object just updated above, so the
                            // new label toggles take effect before the labels are rebuilt.
                            CompositeBlockPlacementService.ApplyVisibilityToDatabase(tr, db, settings);
                            SignLabelService.UpdateForPlacedSignsInTransaction(tr, db, drawingScale,
                                textHeightChanged, preserveManualTextHeights, prevTextHeight);
                        }

                        tr.Commit();
                    }
                }

                // Regen runs after the transaction and the lock are released.
                if (settingsChanged) doc.Editor.Regen();
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is kept. An exception thrown by Regen arrives after the changes
                // were already committed, yet the method still returns false.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true when the master has more than one post or at least one non-null slave with
        /// a non-blank code. For example, PostCount 1 with only blank slave codes gives false, so
        /// that master goes to the single-post refresh.
        /// </summary>
        private static bool HasCodeSlaves(SignData data)
        {
            if (data == null) return false;
            if (data.PostCount > 1) return true;
            if (data.Slaves == null) return false;
            foreach (var slave in data.Slaves)
            {
                if (slave != null && !string.IsNullOrWhiteSpace(slave.Code))
                    return true;
            }
            return false;
        }
    }
}
