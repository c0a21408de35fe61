using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Services.Licensing;

[assembly: ExtensionApplication(typeof(RoadHost.BundleApplication))]

namespace RoadHost
{
    /// <summary>
    /// The bundle's start: checks the bundle, loads the plug-ins, checks the licence and updates, and builds the
    /// ribbon. Nothing from AutocadPlugin is touched before the bundle check passes.
    /// </summary>
    public sealed class BundleApplication : IExtensionApplication
    {
        /// <summary>
        /// The bundle is verified first. On failure nothing else starts, and Terminate's Stop call
        /// then returns at once because Start never ran.
        /// </summary>
        public void Initialize()
        {
            if (!Bootstrap.PluginBundleVerifier.Verify()) return;
            Bootstrap.PluginLoader.LoadPlugins();
            // A failed licence check is reported, not thrown, so update messages and the ribbon
            // still start.
            CheckLicenseAndUpdates();
            Bootstrap.RibbonStartup.Start();
        }

        public void Terminate()
        {
            Bootstrap.RibbonStartup.Stop();
        }

        /// <summary>
        /// NoInlining keeps the LicenseManager references in their own method. AutocadPlugin is
        /// therefore resolved only when this method is JIT-compiled, which is after Verify has
        /// passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CheckLicenseAndUpdates()
        {
            // Captured once. With no active document every message below is dropped.
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                LicenseManager.StartupCheck();
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage("\n[ROADHOST] Licence check failed: " + ex.Message);
            }

            string result;
            bool isError;
            if (LicenseManager.TryConsumeUpdateResult(out result, out isError) && !string.IsNullOrWhiteSpace(result))
                editor?.WriteMessage("\n[ROADHOST] " + result);
            if (!string.IsNullOrWhiteSpace(LicenseManager.UpdateMessage))
                editor?.WriteMessage("\n[ROADHOST] " + LicenseManager.UpdateMessage);
            try
            {
                LicenseManager.PromptUpdateDownloadIfNeeded();
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage("\n[ROADHOST] Update download failed: " + ex.Message);
            }
        }
    }
}
