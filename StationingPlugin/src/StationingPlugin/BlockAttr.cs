/*
 * Writes a value into one attribute of a block reference inside the caller's transaction. It
 * returns false with a user-facing message when the id is null or invalid, when the object is not
 * a block reference, or when no attribute tag matches.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace StationingPlugin
{
    public static class BlockAttr
    {
        public static bool TrySetAttribute(ObjectId blockId, string tag, string value, Transaction tr, out string err)
        {
            err = null;

            if (blockId.IsNull || !blockId.IsValid)
            {
                err = "Блок-выноска не найден.";
                return false;
            }

            // The block is opened for write up front. The caller's transaction must be active, and
            // the caller decides whether to commit.
            var br = tr.GetObject(blockId, OpenMode.ForWrite) as BlockReference;
            if (br == null)
            {
                err = "Выбранный объект не блок.";
                return false;
            }

            if (br.AttributeCollection != null)
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    var ar = tr.GetObject(id, OpenMode.ForWrite) as AttributeReference;
                    if (ar == null) continue;

                    // Tags match ignoring case. Only the first match is written; later attributes
                    // with the same tag keep their text.
                    if (string.Equals(ar.Tag, tag, System.StringComparison.OrdinalIgnoreCase))
                    {
                        ar.TextString = value;
                        return true;
                    }
                }
            }

            err = "В блоке нет атрибута с тегом " + tag;
            return false;
        }
    }
}
