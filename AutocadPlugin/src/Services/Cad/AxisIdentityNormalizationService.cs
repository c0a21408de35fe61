/*
 * After a paste, normalizes axis identities and the pasted signs in one transaction, then rebuilds
 * labels for the returned master signs once that transaction has committed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using StationingPlugin;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>After COPY or PASTE: copied axes and copied signs get identities of their own.</summary>
    public static class AxisIdentityNormalizationService
    {
        public static void NormalizeAfterPaste(Database db, ObjectId[] appendedIds)
        {
            // Null arguments do nothing, but an empty id array still runs the axis normalization.
            if (db == null || appendedIds == null) return;
            ObjectId[] masters;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                AxisStorage.NormalizeAxisIdentities(db, tr);
                masters = SignCopyNormalizationService.NormalizeAfterCopy(db, tr, appendedIds);
                SignCopyNormalizationService.RebuildCopiedGroups(db, tr, masters);
                tr.Commit();
            }
            if (masters.Length > 0) SignLabelService.RebuildForChangedObjects(db, masters);
        }
    }
}
