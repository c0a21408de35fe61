/*
 * Asks the user to pick a point and returns "TO_START" when that point is no farther from
 * startPoint than from endPoint, "TO_END" otherwise, and null without an editor or on cancel.
 */
using Autodesk.AutoCAD.EditorInput;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace AutocadPlugin.Support
{
    internal static class FlowDirectionPrompt
    {
        public static string PromptDirection(Editor editor, AcGe.Point3d startPoint, AcGe.Point3d endPoint)
        {
            if (editor == null) return null;

            var options = new PromptPointOptions("\nУкажите в какую сторону движется поток: ");
            options.BasePoint = startPoint;
            options.UseBasePoint = false;

            var result = editor.GetPoint(options);
            if (result.Status != PromptStatus.OK) return null;

            // GetPoint reports UCS coordinates; the transform converts them to WCS for the
            // distance comparison.
            var picked = result.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            if (!(picked.DistanceTo(startPoint) <= picked.DistanceTo(endPoint)))
                return "TO_END";
            return "TO_START";
        }
    }
}
