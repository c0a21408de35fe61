/*
 * Runs the updater executable's entry point in-process against temporary folders. The constructor
 * creates a unique temp root and points both XDG_DATA_HOME and LOCALAPPDATA at its appdata folder,
 * so the updater's updates folder resolves under that root. Dispose restores both variables and
 * deletes the root. MakeBundle writes a fake bundle whose files hold a marker text, with an
 * integrity manifest of SHA-256 hashes for the native files. The marker lets a test tell the
 * installed bundle from its replacement after an update.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps runs from sharing folders.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "solredor-updater-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved before the constructor changes them so Dispose can restore them; restoring a null
        /// value removes the variable.
        /// </summary>
        readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string _oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");

        public UpdaterTests()
        {
            Directory.CreateDirectory(_root);
            // LocalApplicationData: XDG_DATA_HOME under Mono, LOCALAPPDATA on Windows.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "appdata"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(_root, "appdata"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdg);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _oldLocal);
            // An IOException during cleanup is swallowed, so a file that is still held open does
            // not fail the test.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        static string Sha256(string path)
        {
            // Uppercase hex with the dashes removed; bytes 0xAB 0x01 give "AB01".
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        static void MakeBundle(string bundleDir, string marker)
        {
            string windows = Path.Combine(bundleDir, "Contents", "Windows");
            Directory.CreateDirectory(Path.Combine(windows, "Native"));
            Directory.CreateDirectory(Path.Combine(windows, "Blocks"));
            Directory.CreateDirectory(Path.Combine(windows, "Data"));
            File.WriteAllText(Path.Combine(bundleDir, "PackageContents.xml"), "<ApplicationPackage />");
            foreach (var dll in new[] { "RoadHost.dll", "AutocadPlugin.dll", "PicketPlugin.dll", "SolreDorUpdater.exe" })
                File.WriteAllText(Path.Combine(windows, dll), marker);
            var manifest = new XElement("BundleIntegrity", new XAttribute("SchemaVersion", "1"));
            foreach (var native in new[] { "LicenseCore.dll", "libcrypto-4-x64.dll", "libssl-4-x64.dll" })
            {
                string path = Path.Combine(windows, "Native", native);
                File.WriteAllText(path, native + marker);
                // Manifest paths are relative to Contents\Windows and use backslashes. Each hash
                // is taken from the file just written, so the manifest matches this bundle's
                // contents.
                manifest.Add(new XElement("File", new XAttribute("Path", "Native\\" + native), new XAttribute("Sha256", Sha256(path))));
            }
            new XDocument(manifest).Save(Path.Combine(windows, "BundleIntegrity.xml"));
        }

        static int RunUpdater()
        {
            var entry = Assembly.Load("SolreDorUpdater").EntryPoint;
            // The entry point is invoked with an empty argument array, and its return value is the
            // exit code the tests check.
            return (int)entry.Invoke(null, new object[] { new string[0] });
        }

        /// <summary>
        /// LocalApplicationData under the redirected root, followed by SolreDorin\Updates.
        /// </summary>
        string UpdatesDir => Path.Combine(_root, "appdata", "SolreDorin", "Updates");

        [Fact]
        public void Pending_plan_replaces_the_installed_bundle()
        {
            string installed = Path.Combine(_root, "ApplicationPlugins", "SolreDor.bundle");
            MakeBundle(installed, "old");
            string staging = Path.Combine(_root, "new");
            MakeBundle(Path.Combine(staging, "SolreDor.bundle"), "new");
            string zip = Path.Combine(_root, "SolreDor.bundle.zip");
            // The archive is made from the staging folder, so SolreDor.bundle sits at the zip's
            // root.
            ZipFile.CreateFromDirectory(staging, zip);

            Directory.CreateDirectory(UpdatesDir);
            // The plan names the bundle to replace, the zip and the zip's hash, plus a wait
            // timeout. It is saved as pending_update.xml in the updates folder.
            new XDocument(new XElement("UpdatePlan",
                new XElement("PlanId", "42"), new XElement("LatestVersion", "9.9.9"),
                new XElement("BundleDirectory", installed), new XElement("ZipPath", zip),
                new XElement("Sha256", Sha256(zip)), new XElement("WaitTimeoutSeconds", "5")))
                .Save(Path.Combine(UpdatesDir, "pending_update.xml"));

            // Exit code 0, then the installed RoadHost.dll must hold the "new" marker, and the
            // result file must report success.
            Assert.Equal(0, RunUpdater());
            Assert.Equal("new", File.ReadAllText(Path.Combine(installed, "Contents", "Windows", "RoadHost.dll")));
            string result = File.ReadAllText(Path.Combine(UpdatesDir, "last_update_result.xml"));
            Assert.Contains("success", result);
        }

        [Fact]
        public void Missing_plan_gives_exit_code_2_and_an_error_result()
        {
            // With no plan file, the updater must return 2 and still write a result file
            // containing an error.
            Assert.Equal(2, RunUpdater());
            Assert.Contains("error", File.ReadAllText(Path.Combine(UpdatesDir, "last_update_result.xml")));
        }
    }
}
