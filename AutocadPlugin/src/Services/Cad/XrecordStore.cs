using Autodesk.AutoCAD.DatabaseServices;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>Xrecords kept under a key in an object's extension dictionary or in another dictionary.</summary>
    internal static class XrecordStore
    {
        /// <summary>The values of the Xrecord under <paramref name="key"/> in the object's extension dictionary, or null.</summary>
        internal static TypedValue[] Read(Transaction tr, DBObject owner, string key)
        {
            if (tr == null || owner == null || owner.ExtensionDictionary.IsNull) return null;
            return Read(tr, (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForRead, true), key);
        }

        internal static TypedValue[] Read(Transaction tr, DBDictionary dictionary, string key)
        {
            if (!dictionary.Contains(key)) return null;
            return (tr.GetObject(dictionary.GetAt(key), OpenMode.ForRead, true) as Xrecord)?.Data?.AsArray();
        }

        /// <summary>Writes, or overwrites, the Xrecord under <paramref name="key"/> in the object's extension dictionary.</summary>
        internal static void Write(Transaction tr, DBObject owner, string key, params TypedValue[] values)
        {
            if (!owner.IsWriteEnabled) owner.UpgradeOpen();
            if (owner.ExtensionDictionary.IsNull) owner.CreateExtensionDictionary();
            Write(tr, (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite), key, values);
        }

        internal static void Write(Transaction tr, DBDictionary dictionary, string key, params TypedValue[] values)
        {
            if (dictionary.Contains(key))
            {
                ((Xrecord)tr.GetObject(dictionary.GetAt(key), OpenMode.ForWrite)).Data = new ResultBuffer(values);
                return;
            }
            if (!dictionary.IsWriteEnabled) dictionary.UpgradeOpen();
            var record = new Xrecord { Data = new ResultBuffer(values) };
            dictionary.SetAt(key, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
    }
}
