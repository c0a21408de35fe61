// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.ApplicationServices.Application, acMgd part): modal
// dialogs open as real WinForms windows; only the members this project calls.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>Raised when a modal dialog has been shown, so a host or a test can answer it.</summary>
        public static event Action<Form> ModalDialogShown;

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

        public static DialogResult ShowModalDialog(Form formToShow) => ShowModalDialog(null, formToShow, true);

        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow, bool persist)
        {
            formToShow.StartPosition = FormStartPosition.CenterScreen;
            EventHandler shown = (s, e) => ModalDialogShown?.Invoke(formToShow);
            formToShow.Shown += shown;
            try { return owner == null ? formToShow.ShowDialog() : formToShow.ShowDialog(owner); }
            finally { formToShow.Shown -= shown; }
        }
    }
}
