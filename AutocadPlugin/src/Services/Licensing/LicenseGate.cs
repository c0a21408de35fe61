/*
 * Gates a named feature behind the license. When LicenseManager's general, feature and session
 * checks all pass it returns true at once. Otherwise it writes the reason to the active drawing's
 * command line and shows the activation dialog modally, then checks again after an OK. A cancelled
 * dialog or a second failure prints a blocked notice and returns false.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AutocadPlugin.Views;

namespace AutocadPlugin.Services.Licensing
{
    public static class LicenseGate
    {
        public static bool Require(string featureName)
        {
            // The && chain short-circuits, so the feature and session checks run only after the
            // general check passes.
            if (LicenseManager.EnsureAllowed() &&
                LicenseManager.VerifyCommandAccess(featureName) &&
                LicenseManager.EnsureSessionAllowed())
                return true;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // doc is null when no drawing is open; messages are then skipped but the dialog is
            // still shown.
            if (doc != null)
                doc.Editor.WriteMessage("\n[RS] Лицензия не активна: " + LicenseManager.Message);

            using (var form = new ActivationForm(LicenseManager.Message))
            {
                var result = Autodesk.AutoCAD.ApplicationServices.Application
                                 .ShowModalDialog(form);

                // After the dialog, the general state is read from IsAllowed rather than
                // EnsureAllowed, and the feature and session checks are run again against the
                // state the dialog left.
                if (result == System.Windows.Forms.DialogResult.OK &&
                    LicenseManager.IsAllowed &&
                    LicenseManager.VerifyCommandAccess(featureName) &&
                    LicenseManager.EnsureSessionAllowed())
                {
                    return true;
                }
            }

            if (doc != null)
                doc.Editor.WriteMessage("\n[RS] Команда заблокирована лицензией.");

            return false;
        }
    }
}
