/*
 * Creates the sign layer with colour index 7 when the drawing lacks it. Leaders use the same layer
 * name, so the second call finds the layer and adds nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace AutocadPlugin.Services.Cad
{
    public static class LayerService
    {
        public const string LAYER_SIGNS = "Знаки";
        public const string LAYER_LEADERS = "Знаки";
        public static void EnsureLayers(Database db)
        {
            EnsureLayer(db, LAYER_SIGNS);
            EnsureLayer(db, LAYER_LEADERS);
        }
        /// <summary>
        /// Each call runs its own transaction and commits it even when nothing changed, so the
        /// second call sees the layer the first one added.
        /// </summary>
        private static void EnsureLayer(Database db, string layerName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layerTable.Has(layerName))
                {
                    // Write access is taken only when a record is added.
                    layerTable.UpgradeOpen();
                    LayerTableRecord record = new LayerTableRecord();
                    record.Name = layerName;
                    record.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                    layerTable.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                tr.Commit();
            }
        }
    }
}
