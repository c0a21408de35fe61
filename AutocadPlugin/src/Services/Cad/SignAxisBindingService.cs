using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;
using StationingPlugin;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>Finds the axis a sign is bound to.</summary>
    public static class SignAxisBindingService
    {
        /// <summary>The axis named by the sign's axis uid, else by its axis handle; ObjectId.Null when neither is a live axis.</summary>
        public static ObjectId ResolveAxisId(Database db, Transaction tr, SignData data)
        {
            if (db == null || tr == null || data == null) return ObjectId.Null;
            string uid = AxisStorage.NormalizeAxisUid(data.AxisUid);
            if (!string.IsNullOrWhiteSpace(uid))
            {
                ObjectId byUid = AxisStorage.TryGetAxisIdByUid(db, tr, uid);
                if (!byUid.IsNull) return byUid;
            }
            ObjectId byHandle = AxisStorage.TryGetAxisIdFromHandle(db, data.AxisHandle);
            return !byHandle.IsNull && !byHandle.IsErased && AxisStorage.IsAxis(byHandle, tr) ? byHandle : ObjectId.Null;
        }
    }
}
