/*
 * Helpers for building the placement preview. DelegateCache holds small instance methods: an
 * axis's display name and a non-blank string test. PlacementContext carries the source database
 * and the anchor and offset points, so a preview can be built from an axis choice alone.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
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
            /// <summary>
            /// Passes the stored fields unchanged to the service's BuildPreview, so set them before
            /// calling.
            /// </summary>
            internal CompositeBlockParametersForm.PreviewData BuildPreview(CompositeBlockParametersForm.AxisChoice choice)
            {
                return CompositeBlockPlacementService.BuildPreview(SourceDatabase, choice, AnchorPoint, OffsetPoint);
            }
        }
    }
}
