using System;
using System.IO;
using AutocadPlugin.Support;
using Newtonsoft.Json.Linq;

namespace AutocadPlugin.Services.Telemetry
{
    /// <summary>
    /// Queues usage events in StoragePaths.TelemetryQueueFile (a JSON array of {utc, event}). Nothing sends
    /// the queue; a failure to write is ignored, so tracking never disturbs the work it reports.
    /// </summary>
    public static class TelemetryService
    {
        private static readonly object Sync = new object();

        public static void Track(string eventText)
        {
            try
            {
                lock (Sync)
                {
                    string path = StoragePaths.TelemetryQueueFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    JArray queue = File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
                    queue.Add(new JObject { ["utc"] = DateTime.UtcNow.ToString("o"), ["event"] = eventText ?? "" });
                    File.WriteAllText(path, queue.ToString());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
