/*
 * Confirms the plugin folder, taken from the executing assembly's location, contains every
 * required file, then checks that three native libraries match fixed SHA-256 hashes. Existence
 * checks run before any hashing, and both stages stop at the first failure. The failure text is in
 * English and is meant for LicenseManager.SetBlocked, while success always reports "OK".
 */
using System;
using System.IO;
using System.Reflection;

namespace AutocadPlugin.Support
{
    internal static class BundleIntegrity
    {
        /// <summary>
        /// Immutable pair of a path relative to the plugin folder and its expected hex hash.
        /// </summary>
        private sealed class NativeFileEntry
        {
            private string _relativePath;
            private string _sha256;

            public NativeFileEntry(string relativePath, string sha256)
            {
                RelativePath = relativePath;
                Sha256 = sha256;
            }

            public string RelativePath
            {
                get { return _relativePath; }
                private set { _relativePath = value; }
            }

            public string Sha256
            {
                get { return _sha256; }
                private set { _sha256 = value; }
            }
        }
        /// <summary>
        /// Checked for existence only; the native entries here are also hashed by
        /// ExpectedNativeFiles.
        /// </summary>
        private static readonly string[] ExpectedFiles = new string[]
        {
            "AutocadPlugin.dll",
            "PicketPlugin.dll",
            "RoadHost.dll",
            "Native\\LicenseCore.dll",
            "Native\\libcrypto-4-x64.dll",
            "Native\\libssl-4-x64.dll"
        };
        /// <summary>
        /// Expected hashes are upper-case hex, and the comparison ignores case.
        /// </summary>
        private static readonly NativeFileEntry[] ExpectedNativeFiles = new NativeFileEntry[]
        {
            new NativeFileEntry("Native\\LicenseCore.dll", "35A7DF1463E16D079403F920D79B0FF8644BD29234929F45781450E3556511CA"),
            new NativeFileEntry("Native\\libcrypto-4-x64.dll", "74B9502C4528F219F2E2BE3D45465B4550F87023153AC5CDE0DE44CC6FE151C1"),
            new NativeFileEntry("Native\\libssl-4-x64.dll", "7242D22FA815D513860E323516975D811CDA9FE124339ECD5A80A2678330C913")
        };

        public static bool VerifyBundle(out string message)
        {
            // An empty Location, for an assembly loaded without a file, is caught by
            // VerifyRequiredFiles.
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!VerifyRequiredFiles(baseDir, out message))
            {
                return false;
            }

            if (!VerifyNativeFiles(baseDir, out message))
            {
                return false;
            }

            message = "OK";
            return true;
        }

        private static bool VerifyRequiredFiles(string baseDir, out string message)
        {
            if (string.IsNullOrEmpty(baseDir))
            {
                message = "Could not determine plugin directory.";
                return false;
            }

            foreach (string relativePath in ExpectedFiles)
            {
                string fullPath = Path.Combine(baseDir, relativePath);
                if (!File.Exists(fullPath))
                {
                    message = "Required bundle file is missing: " + relativePath;
                    return false;
                }
            }

            message = "OK";
            return true;
        }

        private static bool VerifyNativeFiles(string baseDir, out string message)
        {
            // Every call rehashes each file in full because nothing is cached, so each
            // VerifyBundle call reads all three libraries.
            foreach (NativeFileEntry expected in ExpectedNativeFiles)
            {
                string fullPath = Path.Combine(baseDir, expected.RelativePath);
                if (!File.Exists(fullPath))
                {
                    message = "Required native file is missing: " + expected.RelativePath;
                    return false;
                }

                string actualHash = ComputeSha256(fullPath);
                if (!string.Equals(actualHash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    message = expected.RelativePath + " is modified or corrupted.";
                    return false;
                }
            }

            message = "OK";
            return true;
        }

        private static string ComputeSha256(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter gives upper-case pairs joined by dashes; removing the dashes leaves
                // 64 hex characters.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
