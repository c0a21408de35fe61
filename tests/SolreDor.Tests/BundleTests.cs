/*
 * Checks the plug-in's start-up and network paths through a host drawing: the bundle check that
 * halts the start, the ribbon handler, the licence client's answers, the update check against the
 * loopback update server, and the licence dialog of a refused command. Plug-in types that are not
 * public are reached by reflection through Client, Call and Get, so the tests name them by string.
 * Tests in the "process-wide state" collection run one at a time under xUnit, because they share
 * the host, Drawing.OnDialog and environment variables. Each test gets a fresh Drawing, since
 * xUnit builds a new class instance per test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AutocadPlugin.Catalog;
using AutocadPlugin.Commands;
using Autodesk.Windows;
using RoadHost;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class BundleTests
    {
        readonly Drawing _d = new Drawing();
        static readonly Assembly Plugin = typeof(SignCommands).Assembly;

        /// <summary>
        /// Asks the system for a free loopback port by binding to port 0, reads the port it was
        /// given and releases it so that a server in the test can bind there. The offline case also
        /// uses such a port as one where nothing listens.
        /// </summary>
        static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        /// <summary>
        /// Builds the plug-in's licence client for the given server root through its constructor
        /// that takes the URL.
        /// </summary>
        static object Client(string url) => Activator.CreateInstance(Plugin.GetType("AutocadPlugin.Support.LicenseClient"), url);

        /// <summary>
        /// Picks the one public method with this name and argument count, so the overloads of "A"
        /// with one and with three arguments are told apart by count. Names match case-sensitively,
        /// so "A" and "a" are different methods, and Single throws if none or more than one match.
        /// </summary>
        static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethods().Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

        /// <summary>
        /// Reads a public property of a result object by reflection and casts it; a missing
        /// property makes GetProperty return null, and the call on it throws
        /// NullReferenceException.
        /// </summary>
        static T Get<T>(object target, string property) => (T)target.GetType().GetProperty(property).GetValue(target);

        [Fact]
        public void The_start_stops_when_the_bundle_check_fails()
        {
            // In this test run the bundle check fails, so Initialize must write the ROADHOST
            // message and leave the private static isStarted flag of the ribbon start-up false.
            new BundleApplication().Initialize();
            Assert.Contains("[ROADHOST] Plugin bundle is incomplete or modified: ", _d.Output.ToString());
            var started = typeof(BundleApplication).Assembly.GetType("Bootstrap.RibbonStartup").GetField("isStarted", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.False((bool)started.GetValue(null));
        }

        [Fact]
        public void The_ribbon_handler_opens_a_category_or_sends_the_command()
        {
            var handler = new RibbonCommandHandler();
            // A button whose CommandParameter is "BROWSE:3" stores category 3 for the sign browser
            // and queues the browser's category command.
            handler.Execute(new RibbonButton { CommandParameter = "BROWSE:3" });
            Assert.Equal((SignCategory)3, SignBrowserCommands.PendingCategory);
            Assert.Equal("RS_SIGN_BROWSER_CAT ", _d.Doc.PendingCommands.Dequeue());
            // A plain string parameter is queued exactly as given.
            handler.Execute("RS_EXPORT ");
            Assert.Equal("RS_EXPORT ", _d.Doc.PendingCommands.Dequeue());
            // PendingCategory is static, so it is reset for the tests that follow in this process.
            SignBrowserCommands.PendingCategory = null;
        }

        [Fact]
        public void The_licence_client_tells_a_refusal_from_no_answer()
        {
            int port = FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Answers exactly one request with status 403 and a JSON error body, then closes;
                // the client must read this as a refusal, not as no answer.
                var serving = new Thread(() =>
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = 403;
                    byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"License is blocked\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                serving.Start();
                object refused = Call(Client("http://127.0.0.1:" + port), "A", "id", "secret", "{}");
                // Waits at most five seconds for the serving thread so that the listener is not
                // disposed while the thread still writes.
                serving.Join(5000);
                Assert.False(Get<bool>(refused, "IsOk"));
                Assert.False(Get<bool>(refused, "IsOffline"));
                Assert.Equal("License is blocked", Get<string>(refused, "Error"));
            }

            // The listener is closed by now and a fresh free port has no server, so the
            // one-argument A gets no answer and must report offline rather than refused.
            object offline = Call(Client("http://127.0.0.1:" + FreePort()), "A", "{}");
            Assert.True(Get<bool>(offline, "IsOffline"));
            Assert.False(Get<bool>(offline, "IsOk"));
        }

        [Fact]
        public void The_update_check_reads_a_newer_bundle_from_the_update_server()
        {
            // A unique temporary folder holds one bundle zip; the server parses version 9.9.9 from
            // its name, which is newer than the asked 1.0.0.0.
            string folder = Path.Combine(Path.GetTempPath(), "solredor-updates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, "SolreDor.bundle-9.9.9.zip");
            File.WriteAllText(zip, "bundle");
            int port = FreePort();
            object update;
            using (new UpdateServer.Server(port, folder))
                update = Call(Client("http://127.0.0.1:" + port), "a", "1.0.0.0");
            Assert.True(Get<bool>(update, "update_available"));
            Assert.Equal("9.9.9", Get<string>(update, "latest_version"));
            using (var sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", ""), Get<string>(update, "zip_sha256"));
            // With the server closed, the same call gives null rather than throwing.
            Assert.Null(Call(Client("http://127.0.0.1:" + port), "a", "1.0.0.0"));
            Directory.Delete(folder, true);

            // The download link is held to the update server, also when it is not well-formed.
            var resolve = Plugin.GetType("AutocadPlugin.Support.UpdateInstaller").GetMethod("ResolveUrl", BindingFlags.Static | BindingFlags.NonPublic);
            string root = "http://127.0.0.1:" + port;
            // A relative link is joined to the server root, and its space is escaped as %20.
            Assert.Equal(root + "/files/new%20bundle.zip", ((Uri)resolve.Invoke(null, new object[] { root, "/files/new bundle.zip" })).AbsoluteUri);
            // A link to another host is refused with InvalidOperationException, which Invoke wraps
            // in TargetInvocationException.
            var refused = Assert.Throws<TargetInvocationException>(() => resolve.Invoke(null, new object[] { root, "http://other.example/new bundle.zip" }));
            Assert.IsType<InvalidOperationException>(refused.InnerException);
        }

        [Fact]
        public void The_start_reports_a_newer_bundle_and_goes_on_when_the_update_dialog_fails()
        {
            string folder = Path.Combine(Path.GetTempPath(), "solredor-updates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SolreDor.bundle-9.9.9.zip"), "bundle");
            int port = FreePort();
            // Points the plug-in's update check at the test server on the free port.
            Environment.SetEnvironmentVariable("SOLREDOR_TEST_UPDATE_SERVER", "http://127.0.0.1:" + port);
            // Throws on Application.Idle with the message that the download failure line below
            // must carry; the start must log it and go on.
            EventHandler failing = (s, e) => throw new InvalidOperationException("no window");
            System.Windows.Forms.Application.Idle += failing;
            try
            {
                using (new UpdateServer.Server(port, folder))
                    typeof(BundleApplication).GetMethod("CheckLicenseAndUpdates", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            }
            finally
            {
                // The handler, the variable and the folder are removed even when the check throws,
                // since later tests share this process.
                System.Windows.Forms.Application.Idle -= failing;
                Environment.SetEnvironmentVariable("SOLREDOR_TEST_UPDATE_SERVER", null);
                Directory.Delete(folder, true);
            }
            // The first message announces that version 9.9.9 is available.
            Assert.Contains("[ROADHOST] Доступна новая версия SolreDor 9.9.9.", _d.Output.ToString());
            Assert.Contains("[ROADHOST] Update download failed: no window", _d.Output.ToString());
        }

        [Fact]
        public void A_refused_command_offers_activation_whose_trial_button_shows_the_outcome()
        {
            // Loads the plug-in into the host so that RS_EXPORT reaches its licence check.
            AcadHost.Host.Load(Plugin.Location);
            string shown = null;
            // Answers the activation dialog by clicking its trial button, keeping the text of its
            // first label and then cancelling.
            Drawing.OnDialog = f =>
            {
                f.Controls.OfType<Button>().Single(b => b.Text == "Попробовать бесплатно").PerformClick();
                shown = f.Controls.OfType<Label>().First().Text;
                f.DialogResult = DialogResult.Cancel;
            };
            string output = _d.Run("RS_EXPORT");
            Assert.Contains("[RS] Лицензия не активна: ", output);
            // After the trial attempt, the label shows the licence manager's message.
            Assert.Equal(AutocadPlugin.Services.Licensing.LicenseManager.Message, shown);
            Assert.Contains("[RS] Команда заблокирована лицензией.", output);
        }
    }
}
