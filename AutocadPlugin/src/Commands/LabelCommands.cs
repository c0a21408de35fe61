/*
 * Command that, after the license check, rebuilds the labels of all signs in the active drawing
 * with a factor of 1, then refreshes composite sign labels, regenerates the display and reports
 * the result.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Services;
using AutocadPlugin.Services.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace AutocadPlugin.Commands
{
        public class LabelCommands
        {
            [CommandMethod("RS_LABELS_REFRESH")]
            public void RefreshLabels()
            {
                    if (!LicenseGate.Require("autocad"))
                    return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                SignLabelService.RebuildAll(doc.Database, 1d);
                var composites = CompositeBlockPlacementService.RefreshAllLabels(doc.Database);

                doc.Editor.Regen();
                // The message mentions composite signs only when the refresh reported a count
                // above zero.
                doc.Editor.WriteMessage(composites > 0 ? "\nПодписи обновлены, включая составные знаки." : "\nПодписи обновлены.");
            }
        }
}
