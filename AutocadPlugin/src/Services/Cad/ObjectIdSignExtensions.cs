/*
 * Reads a sign block's SignData straight from its ObjectId, each read in a transaction of its own.
 * IsMaster and PostGroupId build on TryReadSignData and turn a failed read into false or an empty
 * string.
 */
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    public static class ObjectIdSignExtensions
    {
        public static bool IsMaster(this ObjectId brId)
        {
            SignData signData;
            return TryReadSignData(brId, out signData) && signData != null && signData.IsMaster;
        }
        public static string PostGroupId(this ObjectId brId)
        {
            SignData signData;
            if (!TryReadSignData(brId, out signData) || signData == null)
            {
                return "";
            }
            return signData.PostGroupId ?? "";
        }
        /// <summary>
        /// A null or erased id, or one with no database, gives false and leaves data null without
        /// opening a transaction.
        /// </summary>
        public static bool TryReadSignData(this ObjectId brId, out SignData data)
        {
            data = null;
            if (brId.IsNull || brId.IsErased)
            {
                return false;
            }
            Database db = brId.Database;
            if (db == null)
            {
                return false;
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                bool result = SignDataService.TryRead(tr, brId, out data);
                tr.Commit();
                return result;
            }
        }
    }
}
