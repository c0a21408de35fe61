/*
 * Rebuilds all sign labels of a drawing, passing the fixed value 1.0; a null database does
 * nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace AutocadPlugin.Services.Cad
{
    public static class LabelBridge
    {
        public static void Refresh(Database db)
        {
            if (db == null)
            {
                return;
            }
            SignLabelService.RebuildAll(db, 1.0);
        }
    }
}
