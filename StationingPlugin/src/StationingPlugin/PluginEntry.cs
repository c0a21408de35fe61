/*
 * On load, attaches the reactors to the active document and again each time another document is
 * activated; on unload, detaches them.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace StationingPlugin
{
    public class PluginEntry : IExtensionApplication
    {
        public void Initialize()
        {
            // Covers the document already active at load; later document switches go through the
            // handler below.
            Reactors.AttachToCurrentDocument();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated +=
                (s, e) => Reactors.AttachToCurrentDocument();
        }
        public void Terminate()
        {
            Reactors.Detach();
        }
    }
}
