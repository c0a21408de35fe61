using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Keeps post groups whole when signs are erased. While a sign block is being erased, CaptureErased notes
    /// what its group needs in temporary XData on the block (app SOLREDOR_SIGN_DELETE: group id, master flag,
    /// element id); after the command ProcessPending erases the rest of a group whose master went, or removes an
    /// erased slave from its master's SignData and relays the group. DiscardPending drops what a cancelled
    /// command captured.
    /// </summary>
    public static class SignDeletionReactorService
    {
        private const string CaptureApp = "SOLREDOR_SIGN_DELETE";
        private static readonly Dictionary<Database, List<ObjectId>> Pending = new Dictionary<Database, List<ObjectId>>();

        public static bool CaptureErased(Database db, ObjectId id)
        {
            if (db == null || id.IsNull || !id.IsValid) return false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var block = tr.GetObject(id, OpenMode.ForRead, true) as BlockReference;
                SignData data;
                if (block == null || !SignDataService.TryReadBlock(tr, block, out data) || string.IsNullOrWhiteSpace(data.PostGroupId))
                    return false;

                var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!apps.Has(CaptureApp))
                {
                    apps.UpgradeOpen();
                    var app = new RegAppTableRecord { Name = CaptureApp };
                    apps.Add(app);
                    tr.AddNewlyCreatedDBObject(app, true);
                }
                block.UpgradeOpen();
                block.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, CaptureApp),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, data.PostGroupId),
                    new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)(data.IsMaster ? 1 : 0)),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, data.LayoutElementId ?? ""));
                tr.Commit();
            }

            List<ObjectId> ids;
            if (!Pending.TryGetValue(db, out ids)) Pending[db] = ids = new List<ObjectId>();
            if (!ids.Contains(id)) ids.Add(id);
            return true;
        }

        /// <summary>True when a group changed.</summary>
        public static bool ProcessPending(Database db)
        {
            List<ObjectId> ids;
            if (db == null || !Pending.TryGetValue(db, out ids)) return false;
            Pending.Remove(db);

            bool changed = false;
            var touched = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    var block = tr.GetObject(id, OpenMode.ForRead, true) as BlockReference;
                    TypedValue[] capture = block?.GetXDataForApplication(CaptureApp)?.AsArray();
                    if (block == null || !block.IsErased || capture == null || capture.Length < 4) continue;
                    string groupId = Convert.ToString(capture[1].Value);
                    bool wasMaster = Convert.ToInt32(capture[2].Value) == 1;
                    string elementId = Convert.ToString(capture[3].Value);
                    touched.Add(id);

                    if (wasMaster)
                    {
                        PostGroupService.EraseGroupInTransaction(tr, db, block, groupId);
                        changed = true;
                        continue;
                    }

                    BlockReference master;
                    SignData data;
                    bool wholeGroup;
                    if (!PostGroupService.FindGroupBlocks(tr, db, groupId).TryGetValue(1, out master)
                        || !SignDataService.TryRead(tr, master.ObjectId, out data)
                        || !SignHierarchyService.DeleteElement(data, elementId, out wholeGroup)) continue;
                    double scale = ProjectSettingsService.NormalizeSignScale(ProjectSettingsService.Load(db, tr).SignScale);
                    PostGroupService.ApplyGroupInTransaction(tr, db, master.ObjectId, data, scale);
                    touched.Add(master.ObjectId);
                    changed = true;
                }
                tr.Commit();
            }

            if (touched.Count > 0) SignLabelService.RebuildForChangedObjects(db, touched.ToArray());
            return changed;
        }

        public static void DiscardPending(Database db)
        {
            List<ObjectId> ids;
            if (db == null || !Pending.TryGetValue(db, out ids)) return;
            Pending.Remove(db);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.IsNull || !id.IsValid) continue;
                    tr.GetObject(id, OpenMode.ForWrite, true).XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, CaptureApp));
                }
                tr.Commit();
            }
        }
    }
}
