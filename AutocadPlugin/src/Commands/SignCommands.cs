/*
 * Places one road sign from a code. The command takes and clears the static pending code, then
 * PlaceCode offers it to the composite placement first. If that path declines, it prompts for two
 * points and, in one locked transaction, builds a two-vertex leader with the scaled sign block at
 * its end, the block's content history, its SignData, an optional measured link to the current
 * axis, and the post group. Labels are rebuilt only after the commit. The final message reads the
 * picket and side that the recalculation wrote back into the SignData.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Services.Licensing;
using StationingPlugin;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutocadPlugin.Commands
{
    public class SignCommands
    {
        /// <summary>
        /// The code picked in the sign browser for RS_SIGN_PLACE_CODE, since a command method takes no
        /// arguments.
        /// </summary>
        public static string PendingSignCode { get; set; }

        [CommandMethod("RS_SIGN_PLACE_CODE")]
        public void PlacePendingSign()
        {
            if (!LicenseGate.Require("place_sign"))
                return;

            // The pending code is used once, like SignBrowserCommands.PendingCategory.
            var code = PendingSignCode;
            // The code is cleared before placing, so a cancelled or failed placement does not
            // reuse it on the next run.
            PendingSignCode = null;
            PlaceCode(code);
        }

        /// <summary>
        /// Places a sign: a composite code through CompositeBlockPlacementService.Place; any other code as a
        /// leader and a sign block at its end, with its SignData, content history, link to the current axis,
        /// post group and labels.
        /// </summary>
        public static void PlaceCode(string code)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (string.IsNullOrWhiteSpace(code))
            {
                ed.WriteMessage("\n[RS] Знак не выбран.");
                return;
            }

            string error;
            // A true result ends the command, showing the error text when it is not empty. A false
            // result falls through to ordinary leader-and-block placement.
            if (CompositeBlockPlacementService.Place(code, out error))
            {
                if (!string.IsNullOrWhiteSpace(error)) ed.WriteMessage("\n[RS] " + error);
                return;
            }

            PromptPointResult basePrompt = ed.GetPoint("\nОснование выноски: ");
            if (basePrompt.Status != PromptStatus.OK) return;
            // Using the leader base as the base point gives the rubber band while the user picks
            // the end.
            var endOptions = new PromptPointOptions("\nКонец выноски / базовая точка блока: ")
            {
                BasePoint = basePrompt.Value,
                UseBasePoint = true
            };
            PromptPointResult endPrompt = ed.GetPoint(endOptions);
            if (endPrompt.Status != PromptStatus.OK) return;

            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Point3d leaderBase = basePrompt.Value.TransformBy(ucs);
            // Both points are converted to WCS. The leader keeps only X and Y, while the block is
            // inserted at the full leaderEnd, Z included.
            Point3d leaderEnd = endPrompt.Value.TransformBy(ucs);
            Database db = doc.Database;
            LayerService.EnsureLayers(db);

            ObjectId blockId;
            SignData data;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The project's sign scale, after normalizing, is applied uniformly to X, Y and Z
                // of the block and passed on to the post group.
                double scale = ProjectSettingsService.NormalizeSignScale(ProjectSettingsService.Load(db, tr).SignScale);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                ObjectId definitionId;
                try
                {
                    // If Resolve throws, the return disposes the uncommitted transaction before
                    // anything has been created.
                    definitionId = SignDefinitionService.Resolve(tr, db, ObjectId.Null, code);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n[RS] " + ex.Message);
                    return;
                }

                var leader = new Polyline { Layer = LayerService.LAYER_LEADERS };
                leader.AddVertexAt(0, new Point2d(leaderBase.X, leaderBase.Y), 0, 0, 0);
                leader.AddVertexAt(1, new Point2d(leaderEnd.X, leaderEnd.Y), 0, 0, 0);
                space.AppendEntity(leader);
                tr.AddNewlyCreatedDBObject(leader, true);

                var block = new BlockReference(leaderEnd, definitionId)
                {
                    Layer = LayerService.LAYER_SIGNS,
                    ScaleFactors = new Scale3d(scale, scale, scale)
                };
                blockId = space.AppendEntity(block);
                tr.AddNewlyCreatedDBObject(block, true);

                // The same element id is seeded into the content history and stored as
                // LayoutElementId, which is what ApplyEdit later resolves definitions by.
                string elementId = SignLayoutRules.NewElementId();
                SignContentHistoryService history = SignContentHistoryService.Open(tr, block);
                history.Seed(elementId, definitionId);
                history.Save();

                // Size, post and foundation values come from LastDefaults, which ApplyEdit updates
                // after each edit, so a new sign repeats the last edited values. Each sign starts
                // as master of its own new post group.
                data = new SignData
                {
                    Code = code,
                    Size = LastDefaults.Size,
                    PostType = LastDefaults.PostType,
                    PostCount = LastDefaults.PostCount,
                    FoundationType = LastDefaults.FoundationType,
                    Note = LastDefaults.Note,
                    IsMaster = true,
                    PostGroupId = Guid.NewGuid().ToString("N"),
                    LayoutElementId = elementId,
                    LayoutPlacement = SignLayoutPlacement.Root,
                    HasLayoutAnchor = true,
                    LayoutAnchorX = leaderEnd.X,
                    LayoutAnchorY = leaderEnd.Y,
                    LayoutAnchorZ = leaderEnd.Z,
                    Slaves = new List<SlaveSpec>()
                };

                // Linked as PK_ONE links it, so the sign gets its picket and side; the binding is the axis's.
                ObjectId axisId;
                AxisStorage.AxisInfo axis = null;
                // Binding requires all three conditions: a stored current axis, that object still
                // being an axis, and readable axis info. Otherwise the sign is written unbound and
                // no measured link is created.
                bool bound = DocStateStorage.TryGetCurrentAxis(db, tr, out axisId) && AxisStorage.IsAxis(axisId, tr)
                    && AxisStorage.TryReadAxisInfo(axisId, tr, out axis);
                if (bound)
                {
                    data.AxisUid = axis.Uid;
                    data.AxisKind = axis.Kind;
                    // For the main axis the handle and name are left empty, and only the Uid and
                    // kind identify it.
                    data.AxisHandle = axis.IsMain ? "" : axis.HandleString;
                    data.AxisName = axis.IsMain ? "" : axis.Name;
                }
                // SignData is written before the recalculation, which updates the block. It is
                // then read again so that data carries the picket and side used by the post group
                // and the message.
                SignDataService.Write(tr, block, data);

                if (bound)
                {
                    // The measured link is keyed on the leader and stations it in One mode with a
                    // 1 m step. The result goes to the "PK" attribute of the sign block.
                    var measured = new MeasuredRef
                    {
                        EntityId = leader.ObjectId,
                        AxisId = axisId,
                        Mode = StationingMode.One,
                        StepMeters = 1.0,
                        CalloutBlockId = blockId,
                        AttrTag = "PK"
                    };
                    MeasuredStorage.WriteMeasured(measured, tr);
                    string recalcError;
                    // A failed recalculation is only reported; the sign is still committed.
                    if (!RecalcService.RecalcOne(measured, tr, out recalcError))
                        ed.WriteMessage("\n[RS] " + recalcError);
                    SignDataService.TryRead(tr, blockId, out data);
                }

                PostGroupService.ApplyGroupInTransaction(tr, db, blockId, data, scale);
                tr.Commit();
            }

            // This runs after the commit, on the block id alone.
            SignLabelService.RebuildForChangedObjects(db, new[] { blockId });
            // An empty PicketText means an unbound sign. A side of "L" or "R" adds left or right;
            // any other value ends with a plain period.
            ed.WriteMessage("\n[RS] Знак " + code + " установлен" +
                (string.IsNullOrWhiteSpace(data.PicketText) ? " без привязки к оси." : ": " + data.PicketText + (data.Side == "L" ? ", слева." : data.Side == "R" ? ", справа." : ".")));
        }
    }
}
