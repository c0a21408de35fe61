using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutocadPlugin.Domain;
using AutocadPlugin.Views;

namespace AutocadPlugin.Services.Cad
{
    public static partial class CompositeBlockPlacementService
    {
        private sealed partial class DelegateCache
        {
            internal string GetDisplayName(StationingPlugin.AxisStorage.AxisInfo axis)
            {
                return axis.DisplayName;
            }
            internal bool IsNotBlank(string value)
            {
                return !string.IsNullOrWhiteSpace(value);
            }
        }
        private sealed class PlacementContext
        {
            public Database SourceDatabase;
            public Point3d AnchorPoint;
            public Point3d OffsetPoint;
            public PlacementContext()
            {
            }
            internal CompositeBlockParametersForm.PreviewData BuildPreview(CompositeBlockParametersForm.AxisChoice choice)
            {
                return CompositeBlockPlacementService.BuildPreview(SourceDatabase, choice, AnchorPoint, OffsetPoint);
            }
        }
    }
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
    public static class LayerService
    {
        public const string LAYER_SIGNS = "Знаки";
        public const string LAYER_LEADERS = "Знаки";
        public static void EnsureLayers(Database db)
        {
            EnsureLayer(db, LAYER_SIGNS);
            EnsureLayer(db, LAYER_LEADERS);
        }
        private static void EnsureLayer(Database db, string layerName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layerTable.Has(layerName))
                {
                    layerTable.UpgradeOpen();
                    Autodesk.AutoCAD.DatabaseServices.LayerTableRecord newRecord = new LayerTableRecord();
                    newRecord.Name = layerName;
                    newRecord.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                    LayerTableRecord record = newRecord;
                    layerTable.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                tr.Commit();
            }
        }
    }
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
