/*
 * Gives every per-user file location under a folder in LocalApplicationData. BaseDir and the
 * Updates, Downloads and Logs getters create their directories on every access. The file getters
 * only combine paths, so the files they name may not exist.
 */
using System;
using System.IO;

namespace AutocadPlugin.Support
{
    internal static class StoragePaths
    {
        public static string BaseDir
        {
            get
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SolreDorin");
                // Runs on every access and does nothing when the folder already exists, so every
                // file path getter also ensures the base folder exists.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string LicenseFile
        {
            get { return Path.Combine(BaseDir, "license.dat"); }
        }

        public static string OfflineStateFile
        {
            get { return Path.Combine(BaseDir, "offline_state.dat"); }
        }

        public static string CredentialsFile
        {
            get { return Path.Combine(BaseDir, "credentials.dat"); }
        }

        public static string OfflineStateKeyFile
        {
            get { return Path.Combine(BaseDir, "offline_state.key"); }
        }

        public static string InstallSecretFile
        {
            get { return Path.Combine(BaseDir, "install_secret.dat"); }
        }

        public static string UpdateStateFile
        {
            get { return Path.Combine(BaseDir, "update_state.dat"); }
        }

        public static string UpdatesDir
        {
            get
            {
                string path = Path.Combine(BaseDir, "Updates");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string UpdateDownloadsDir
        {
            get
            {
                // Reading this creates the base, Updates and Downloads folders in turn.
                string path = Path.Combine(UpdatesDir, "Downloads");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string PendingUpdateFile
        {
            get { return Path.Combine(UpdatesDir, "pending_update.xml"); }
        }

        public static string LastUpdateResultFile
        {
            get { return Path.Combine(UpdatesDir, "last_update_result.xml"); }
        }

        public static string LogsDir
        {
            get
            {
                string path = Path.Combine(BaseDir, "Logs");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string UpdateLogFile
        {
            // Reading this creates the Logs folder but not the log file.
            get { return Path.Combine(LogsDir, "updater.log"); }
        }

        public static string TelemetryQueueFile
        {
            get { return Path.Combine(BaseDir, "telemetry_queue.json"); }
        }
    }
}
