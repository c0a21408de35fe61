/*
 * Stores and loads Xrecords as flat TypedValue arrays, either in an entity's extension dictionary
 * or in the drawing's named-object dictionary. It also converts between ObjectIds and hex handle
 * strings so references can be saved as text. The entity helpers use the database's top
 * transaction, while the named-record helpers take the transaction from the caller. Writes create
 * the record if needed and replace its data as a whole.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Cad
{
    internal static class XRecordHelpers
    {
        /// <summary>
        /// DxfCode.Text is group code 1, which is the TypeCode the label scanners in
        /// DocStateStorage and MeasuredStorage look for.
        /// </summary>
        public static TypedValue CreateStringValue(string s) => new TypedValue((int)DxfCode.Text, s);
        public static TypedValue CreateIntValue(int i) => new TypedValue((int)DxfCode.Int32, i);
        public static TypedValue CreateRealValue(double d) => new TypedValue((int)DxfCode.Real, d);

        /// <summary>
        /// Read-only probe that returns false instead of throwing when there is no extension
        /// dictionary, no top transaction, or an AutoCAD error.
        /// </summary>
        public static bool HasExtensionRecord(Entity ent, string key)
        {
            if (ent == null || ent.ExtensionDictionary.IsNull) return false;
            Transaction tr = ent.Database.TransactionManager.TopTransaction;
            if (tr == null) return false;
            try
            {
                var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead, openErased: false);
                return dict != null && dict.Contains(key);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs an open top transaction, and an entity opened for write whenever the dictionary
        /// must first be created. Existing data is replaced completely, so any field left out of
        /// values is dropped.
        /// </summary>
        public static void WriteExtensionRecord(Entity ent, string key, TypedValue[] values)
        {
            EnsureExtensionDictionary(ent);
            Transaction tr = ent.Database.TransactionManager.TopTransaction;
            if (tr == null) throw new InvalidOperationException("Требуется активная Transaction.");
            var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord xr;
            if (dict.Contains(key))
            {
                xr = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
            }
            else
            {
                xr = new Xrecord();
                dict.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            xr.Data = new ResultBuffer(values);
        }

        /// <summary>
        /// Returns false with null values when the dictionary, the key, the top transaction or the
        /// record data is missing, or when AutoCAD throws.
        /// </summary>
        public static bool TryReadExtensionRecord(Entity ent, string key, out TypedValue[] values)
        {
            values = null;
            if (ent == null || ent.ExtensionDictionary.IsNull) return false;
            Transaction tr = ent.Database.TransactionManager.TopTransaction;
            if (tr == null) return false;
            try
            {
                var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead, openErased: false);
                if (dict == null || !dict.Contains(key)) return false;
                var xr = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead, openErased: false);
                if (xr == null || xr.Data == null) return false;
                values = xr.Data.AsArray();
                return true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the dictionary only when the entity has none, so repeated calls are harmless.
        /// </summary>
        public static void EnsureExtensionDictionary(Entity ent)
        {
            if (!ent.ExtensionDictionary.IsNull)
                return;
            ent.CreateExtensionDictionary();
        }

        /// <summary>
        /// Unlike the entity version, it uses the caller's transaction and lets exceptions
        /// propagate.
        /// </summary>
        public static void WriteNamedRecord(Database db, Transaction tr, string key, TypedValue[] values)
        {
            var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            Xrecord xr;
            if (dict.Contains(key))
            {
                xr = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
            }
            else
            {
                xr = new Xrecord();
                dict.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            xr.Data = new ResultBuffer(values);
        }

        /// <summary>
        /// A missing key or record without data gives false; AutoCAD exceptions are not caught
        /// here.
        /// </summary>
        public static bool TryReadNamedRecord(Database db, Transaction tr, string key, out TypedValue[] values)
        {
            values = null;
            var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!dict.Contains(key)) return false;
            var xr = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead);
            if (xr.Data == null) return false;
            values = xr.Data.AsArray();
            return true;
        }

        /// <summary>
        /// Handle.ToString gives the handle in hex, the form ParseHandle reads back; an unusable id
        /// or any AutoCAD error gives null.
        /// </summary>
        public static string GetHandleString(Transaction tr, ObjectId id)
        {
            if (tr == null || id.IsNull || !id.IsValid || id.IsErased) return null;
            try
            {
                var obj = tr.GetObject(id, OpenMode.ForRead, openErased: false);
                return obj?.Handle.ToString();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        // Вспомогательная: resolve ObjectId по handle-string (HexVal).
        public static ObjectId ParseHandle(Database db, string handleHex)
        {
            // Blank text gives ObjectId.Null. Otherwise "2A3" is read in base 16 as 675, and any
            // failure, such as bad hex or a handle with no object, also gives ObjectId.Null.
            if (string.IsNullOrWhiteSpace(handleHex)) return ObjectId.Null;
            try
            {
                long h = Convert.ToInt64(handleHex, 16);
                return db.GetObjectId(false, new Handle(h), 0);
            }
            catch { return ObjectId.Null; }
        }
    }
}
