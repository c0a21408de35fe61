/*
 * Provides two commands: one edits the drawing's sign settings and one edits a placed sign. The
 * settings command shows a modal form and passes the accepted values to SignScaleService. The sign
 * command tries the composite path first. Otherwise it maps the picked block, label or leader to
 * its group master, reads the SignData in a short read transaction, shows the edit form, and then
 * ApplyEdit writes in a separate locked transaction, either erasing the group or re-resolving
 * definitions through the content history and re-applying the post group. Labels are rebuilt after
 * the commit, and each non-delete edit updates the LastDefaults that new signs take.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Domain;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Services.Licensing;
using AutocadPlugin.Views;
using StationingPlugin;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutocadPlugin.Commands
{
    public class SignEditCommands
    {
        [CommandMethod("RS_SIGN_SCALE")]
        public void SignScale()
        {
            if (!LicenseGate.Require("autocad"))
                return;

            EditProjectSettings();
        }

        [CommandMethod("RS_SIGN_EDIT")]
        public void SignEdit()
        {
            if (!LicenseGate.Require("place_sign"))
                return;

            EditPickedSign();
        }

        /// <summary>Shows the drawing's sign settings and applies what the user accepts.</summary>
        public static void EditProjectSettings()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (var form = new ProjectSettingsForm(SignScaleService.GetProjectSettings(doc)))
            {
                // Cancelling the form leaves both the settings and the signs unchanged.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;
                ProjectSettings s = form.Settings;
                int updated;
                string error;
                // PreserveManualTextHeights comes from the form itself, not from the
                // ProjectSettings object. The count of updated signs or the error text is
                // reported.
                if (SignScaleService.ApplyProjectSettings(doc, s.SignScale, s.SignTextHeight, form.PreserveManualTextHeights,
                        s.ShowSignCodes, s.ShowPicketage, s.ShowAxisDistance, s.ShowPicketDistance, s.PerpendicularLeader,
                        out updated, out error))
                    doc.Editor.WriteMessage("\n[RS] Настройки применены. Обновлено знаков: " + updated + ".");
                else
                    doc.Editor.WriteMessage("\n[RS] " + error);
            }
        }

        /// <summary>
        /// Edits the sign the user picks (its block, a label or its leader): a composite sign through
        /// CompositeBlockPlacementService.TryEdit, any other through the edit form on its group's master.
        /// </summary>
        public static void EditPickedSign()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityResult picked = ed.GetEntity("\nВыберите знак (блок, подпись или выноску): ");
            if (picked.Status != PromptStatus.OK) return;

            string error;
            // This follows the same convention as placing: a true result ends the command, showing
            // any error text.
            if (CompositeBlockPlacementService.TryEdit(db, picked.ObjectId, out error))
            {
                if (!string.IsNullOrWhiteSpace(error)) ed.WriteMessage("\n[RS] " + error);
                return;
            }

            ObjectId masterId;
            SignData data;
            // The read transaction ends before the modal form opens, and ApplyEdit opens its own
            // transaction for the writes.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                masterId = FindMaster(tr, db, picked.ObjectId);
                if (masterId.IsNull || !SignDataService.TryRead(tr, masterId, out data))
                {
                    ed.WriteMessage("\n[RS] Выбранный объект не является знаком.");
                    return;
                }
            }

            using (var form = new SignEditForm(data))
            {
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;
                // Field values are applied to form.Data only for an edit; a delete uses the data
                // as it was read.
                if (!form.DeleteWholeGroup) form.ApplyFields();
                ApplyEdit(doc, masterId, form.Data, form.DeleteWholeGroup);
            }
        }

        /// <summary>The group master of a sign block, of a sign's label, or of the sign a leader is linked to.</summary>
        private static ObjectId FindMaster(Transaction tr, Database db, ObjectId id)
        {
            MeasuredRef measured;
            // A leader that has a measured link stands for its callout block. Any DBText is
            // treated as a sign label and mapped to its owner block.
            if (MeasuredStorage.TryReadMeasured(id, tr, out measured)) id = measured.CalloutBlockId;
            else if (tr.GetObject(id, OpenMode.ForRead) is DBText) id = SignLabelService.GetLabelOwner(tr, db, id);

            SignData data;
            if (!SignDataService.TryRead(tr, id, out data)) return ObjectId.Null;
            if (data.IsMaster) return id;
            BlockReference master;
            // For a slave, the block stored under key 1 in its group is taken as the master. When
            // there is none, Null is returned and the caller reports that the object is not a
            // sign.
            return PostGroupService.FindGroupBlocks(tr, db, data.PostGroupId).TryGetValue(1, out master) ? master.ObjectId : ObjectId.Null;
        }

        private static void ApplyEdit(Document doc, ObjectId masterId, SignData data, bool deleteWholeGroup)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                if (deleteWholeGroup)
                {
                    PostGroupService.EraseGroupInTransaction(tr, db, masterId);
                }
                else
                {
                    var master = (BlockReference)tr.GetObject(masterId, OpenMode.ForWrite);
                    SignContentHistoryService history = SignContentHistoryService.Open(tr, master);
                    // The master's definition is resolved by its element id and code, and it is
                    // reassigned only when it differs.
                    ObjectId masterDefinition = history.Resolve(data.LayoutElementId, data.Code);
                    if (master.BlockTableRecord != masterDefinition) master.BlockTableRecord = masterDefinition;
                    var definitions = new Dictionary<string, ObjectId>();
                    // The layout is normalized before the slave definitions are resolved, so the
                    // loop sees the normalized slave list. Definitions are keyed by element id, so
                    // a repeated id keeps the last one.
                    SignLayoutRules.Normalize(data);
                    foreach (SlaveSpec slave in data.Slaves)
                        definitions[slave.ElementId] = history.Resolve(slave.ElementId, slave.Code);
                    // The history is saved once, after every element has been resolved.
                    history.Save();

                    double scale = ProjectSettingsService.NormalizeSignScale(ProjectSettingsService.Load(db, tr).SignScale);
                    PostGroupService.ApplyGroupInTransaction(tr, db, masterId, data, scale, definitions);
                    // LastDefaults changes only for edits, not for deletions.
                    LastDefaults.Size = data.Size;
                    LastDefaults.PostType = data.PostType;
                    LastDefaults.PostCount = data.PostCount;
                    LastDefaults.FoundationType = data.FoundationType;
                    LastDefaults.Note = data.Note;
                }
                tr.Commit();
            }

            // This runs after the commit, with the master id, whether the group was edited or
            // erased.
            SignLabelService.RebuildForChangedObjects(db, new[] { masterId });
            doc.Editor.WriteMessage(deleteWholeGroup ? "\n[RS] Знак удалён." : "\n[RS] Знак изменён: " + data.Code + ".");
        }
    }
}
