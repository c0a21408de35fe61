/*
 * Checks that the plugin folder beside the executing assembly holds every expected file, and that
 * the native licensing libraries match fixed SHA-256 digests. The public Verify wraps the private
 * out-parameter overload. That overload first confirms every listed file is present, then hashes
 * each rule's file, and stops at the first problem. A failure reason is written to the active
 * drawing's command line. Nothing is cached, so each call re-reads and re-hashes the files.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Bootstrap
{
    internal static class PluginBundleVerifier
    {
        /// <summary>
        /// Paths are relative to the plugin directory. All of them are checked for presence before
        /// any hashing starts, so an absent native library is reported as missing and never reaches
        /// the hashing step.
        /// </summary>
        private static readonly string[] RequiredFiles =
        {
            "AutocadPlugin.dll",
            "PicketPlugin.dll",
            "RoadHost.dll",
            @"Native\LicenseCore.dll",
            @"Native\libcrypto-4-x64.dll",
            @"Native\libssl-4-x64.dll"
        };

        /// <summary>
        /// Each entry pairs a relative path with an expected hex digest. Every path here also
        /// appears in RequiredFiles, which is why hashing can open these files without its own
        /// existence check.
        /// </summary>
        private static readonly BundleFile[] LicensingRules =
        {
            new BundleFile(
                @"Native\LicenseCore.dll",
                "35A7DF1463E16D079403F920D79B0FF8644BD29234929F45781450E3556511CA"),
            new BundleFile(
                @"Native\libcrypto-4-x64.dll",
                "74B9502C4528F219F2E2BE3D45465B4550F87023153AC5CDE0DE44CC6FE151C1"),
            new BundleFile(
                @"Native\libssl-4-x64.dll",
                "7242D22FA815D513860E323516975D811CDA9FE124339ECD5A80A2678330C913")
        };

        /// <summary>
        /// Returns true when the bundle passes, otherwise reports the reason and returns false.
        /// Exceptions raised while opening or hashing a file are not caught here.
        /// </summary>
        public static bool Verify()
        {
            string reason;
            if (Verify(out reason))
                return true;

            WriteMessage("\n[ROADHOST] Plugin bundle is incomplete or modified: " + reason);
            return false;
        }

        private static bool Verify(out string reason)
        {
            string pluginDirectory = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            // A null or empty directory is reported as a failure instead of being combined with
            // file names.
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                reason = "could not determine plugin directory.";
                return false;
            }

            foreach (string fileName in RequiredFiles)
            {
                string fullPath = System.IO.Path.Combine(pluginDirectory, fileName);
                if (!System.IO.File.Exists(fullPath))
                {
                    reason = "missing " + fileName;
                    return false;
                }
            }

            // Runs only after every required file has been found. The digest comparison ignores
            // case, so the stored digests may use either letter case.
            foreach (BundleFile rule in LicensingRules)
            {
                string fullPath = System.IO.Path.Combine(pluginDirectory, rule.RelativePath);
                string actualHash = ComputeSha256(fullPath);
                if (!string.Equals(actualHash, rule.Sha256, System.StringComparison.OrdinalIgnoreCase))
                {
                    reason = rule.RelativePath + " is modified or corrupted.";
                    return false;
                }
            }

            reason = "OK";
            return true;
        }

        private static string ComputeSha256(string fullPath)
        {
            using (System.IO.FileStream stream = System.IO.File.OpenRead(fullPath))
            using (System.Security.Cryptography.SHA256 sha256 =
                System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter gives dash-separated byte pairs such as "3A-F0-..."; removing the
                // dashes leaves 64 uppercase hex characters, the same form as the stored digests.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Best effort only: the message is dropped when no document is active, and any exception
        /// from the AutoCAD calls is swallowed, so reporting a failed check cannot itself throw.
        /// </summary>
        private static void WriteMessage(string message)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs a path with its expected digest; the setters are private, so only the constructor
        /// assigns them.
        /// </summary>
        private sealed class BundleFile
        {
            public BundleFile(string relativePath, string sha256)
            {
                RelativePath = relativePath;
                Sha256 = sha256;
            }

            public string RelativePath { get; private set; }
            public string Sha256 { get; private set; }
        }
    }
}
