/*
 * Reports whether an entity carries a "PK_MEASURED" Xrecord with non-null data in its extension
 * dictionary, reading both through the caller's transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Cad
{
    internal static class MeasuredXRecordReader
    {
        public static bool HasMeasuredData(Entity entity, Transaction tr)
        {
            TypedValue[] data;
            return TryReadXRecord(entity, "PK_MEASURED", out data, tr);
        }

        /// <summary>
        /// A missing extension dictionary, a missing entry under key, or an Xrecord with null data
        /// each return false with data null. Otherwise data holds the record's values as an array,
        /// and the entry under key is cast to Xrecord.
        /// </summary>
        private static bool TryReadXRecord(Entity entity, string key, out TypedValue[] data, Transaction tr)
        {
            data = null;
            if (entity.ExtensionDictionary.IsNull)
            {
                return false;
            }

            DBDictionary dict = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
            if (!dict.Contains(key))
            {
                return false;
            }

            Xrecord record = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead);
            if (record.Data == null)
            {
                return false;
            }

            data = record.Data.AsArray();
            return true;
        }
    }
}
