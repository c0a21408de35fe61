/*
 * Gives callers one entry point that passes a drawing database to the plugin's label refresh.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadHost
{
    public static class HostBridge
    {
        public static void RefreshLabels(Database db) =>
            AutocadPlugin.Services.Cad.LabelBridge.Refresh(db);
    }
}
