// Stand-in of the update server: a small HTTP server on this machine (loopback only) that answers the plug-in's
// update check from a folder of bundle zips named SolreDor.bundle-<version>.zip, and serves those files.
// Start: mono UpdateServer.exe <port> <folder>; the plug-in reaches it through SOLREDOR_TEST_UPDATE_SERVER.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public sealed class Server : IDisposable
    {
        private const string Prefix = "SolreDor.bundle-";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly Thread _thread;

        public Server(int port, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public static int Main(string[] args)
        {
            using (new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Update server on http://127.0.0.1:" + args[0] + "/ serving " + args[1] + ". Enter stops it.");
                Console.ReadLine();
            }
            return 0;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try { Answer(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.StartsWith("/files/", StringComparison.Ordinal))
            {
                string file = Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(7))));
                if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
                byte[] bytes = File.ReadAllBytes(file);
                context.Response.ContentType = "application/zip";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }
            if (path != "/api/update") { context.Response.StatusCode = 404; return; }

            string current = context.Request.QueryString["current_version"] ?? "";
            var latest = Directory.GetFiles(_folder, Prefix + "*.zip")
                .Select(f => new { File = f, Version = ParseVersion(Path.GetFileNameWithoutExtension(f).Substring(Prefix.Length)) })
                .Where(z => z.Version != null)
                .OrderByDescending(z => z.Version)
                .FirstOrDefault();
            Version asked = ParseVersion(current) ?? new Version(0, 0);
            bool newer = latest != null && latest.Version > asked;
            string url = latest == null ? "" : "/files/" + Uri.EscapeDataString(Path.GetFileName(latest.File));
            string sha = latest == null ? "" : Sha256(latest.File);
            string json = "{\"status\":\"ok\",\"current_version\":" + Quote(current) +
                ",\"latest_version\":" + Quote(latest == null ? current : latest.Version.ToString()) +
                ",\"update_available\":" + (newer ? "true" : "false") + ",\"required\":false" +
                ",\"download_url\":" + Quote(url) + ",\"sha256\":" + Quote(sha) +
                ",\"zip_download_url\":" + Quote(url) + ",\"zip_sha256\":" + Quote(sha) +
                ",\"exe_download_url\":\"\",\"exe_sha256\":\"\",\"notes\":\"\"}";
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : null;
        }

        private static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        private static string Quote(string text) => "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
