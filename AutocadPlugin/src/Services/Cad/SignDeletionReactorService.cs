using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Keeps post groups whole when signs are erased. While a sign block is being erased, CaptureErased notes
    /// what its group needs (group id, master flag, element id) in the pending list in memory, without writing to
    /// the erased block; after the command ProcessPending erases the rest of a group whose master went, or removes
    /// an erased slave from its master's SignData and relays the group. DiscardPending drops what a cancelled
    /// command captured.
    /// </summary>
    public static class SignDeletionReactorService
    {
        private sealed class Capture
        {
            public ObjectId Id;
            public string GroupId;
            public bool WasMaster;
            public string ElementId;
        }

        private static readonly Dictionary<Database, List<Capture>> Pending = new Dictionary<Database, List<Capture>>();

        public static bool CaptureErased(Database db, ObjectId id)
        {
            if (db == null || id.IsNull || !id.IsValid) return false;
            SignData data;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var block = tr.GetObject(id, OpenMode.ForRead, true) as BlockReference;
                if (block == null || !SignDataService.TryReadBlock(tr, block, out data) || string.IsNullOrWhiteSpace(data.PostGroupId))
                    return false;
                tr.Commit();
            }

            List<Capture> captures;
            if (!Pending.TryGetValue(db, out captures)) Pending[db] = captures = new List<Capture>();
            if (!captures.Exists(c => c.Id == id))
                captures.Add(new Capture { Id = id, GroupId = data.PostGroupId, WasMaster = data.IsMaster, ElementId = data.LayoutElementId ?? "" });
            return true;
        }

        /// <summary>True when a group changed.</summary>
        public static bool ProcessPending(Database db)
        {
            List<Capture> captures;
            if (db == null || !Pending.TryGetValue(db, out captures)) return false;
            Pending.Remove(db);

            bool changed = false;
            var touched = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Capture capture in captures)
                {
                    var block = tr.GetObject(capture.Id, OpenMode.ForRead, true) as BlockReference;
                    if (block == null || !block.IsErased) continue;
                    touched.Add(capture.Id);

                    if (capture.WasMaster)
                    {
                        PostGroupService.EraseGroupInTransaction(tr, db, block, capture.GroupId);
                        changed = true;
                        continue;
                    }

                    BlockReference master;
                    SignData data;
                    bool wholeGroup;
                    if (!PostGroupService.FindGroupBlocks(tr, db, capture.GroupId).TryGetValue(1, out master)
                        || !SignDataService.TryRead(tr, master.ObjectId, out data)
                        || !SignHierarchyService.DeleteElement(data, capture.ElementId, out wholeGroup)) continue;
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
            if (db != null) Pending.Remove(db);
        }
    }
}
