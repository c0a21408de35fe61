/*
 * Two commands open the modal sign browser, both behind the "place_sign" license feature: one
 * unfiltered and one filtered by a category passed through a static property. The category is read
 * and cleared in the same step, so it applies to a single opening only.
 */
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;

using AutocadPlugin.Catalog;
using AutocadPlugin.Services;
using AutocadPlugin.Services.Licensing;
using AutocadPlugin.Views;

namespace AutocadPlugin.Commands
{
    public class SignBrowserCommands
    {

        /// <summary>
        /// Set before RS_SIGN_BROWSER_CAT runs; null means no category filter.
        /// </summary>
        public static SignCategory? PendingCategory { get; set; }

        [CommandMethod("RS_SIGN_BROWSER")]
        public void OpenSignBrowser_All()
        {
            if (!LicenseGate.Require("place_sign"))
                return;

            OpenInternal(null);
        }

        [CommandMethod("RS_SIGN_BROWSER_CAT")]
        public void OpenSignBrowser_Category()
        {
            if (!LicenseGate.Require("place_sign"))
                return;

            var cat = PendingCategory;
            // Cleared before the dialog opens, so a later run without setting it shows all signs.
            PendingCategory = null;
            OpenInternal(cat);
        }

        private void OpenInternal(SignCategory? category)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            // Таблички — отдельный тип шильдиков. В AutoCAD открываем только знаки.
            if (category == SignCategory.Таблички)
                category = null;

            // Shown as an AutoCAD modal dialog and disposed once it closes.
            using (var dlg = new SignBrowserForm(category))
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
        }
    }
}
