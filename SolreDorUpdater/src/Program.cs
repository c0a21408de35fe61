/*
 * Replaces an installed .bundle plugin folder with the contents of a downloaded ZIP, driven by an
 * XML plan kept under the user's local application data folder. Main loads the plan, checks that
 * the ZIP and target folder are given, and waits until no process named acad is running.
 * ApplyBundleUpdate then verifies the ZIP hash, extracts it to a staging folder and validates the
 * extracted bundle. It backs up the installed folder, deletes it and copies the new one in,
 * restoring from the backup if any step after the backup fails. Results go to an XML result file
 * and a log under the same base folder, and the exit code shows which step stopped the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SolreDorUpdater
{
    /// <summary>
    /// Holds only static members; the one mutable field is the log path, which Main sets before the
    /// other methods are reached.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// GetBaseDir joins this name to LocalApplicationData, and the Updates and Logs folders sit
        /// directly beneath that base folder.
        /// </summary>
        private const string AppFolderName = "SolreDorin";
        private const string UpdatesFolderName = "Updates";
        private const string LogsFolderName = "Logs";

        /// <summary>
        /// The plan is read from Updates and deleted only after a verified replacement, so any
        /// failed run leaves it in place.
        /// </summary>
        private const string PendingFileName = "pending_update.xml";
        /// <summary>
        /// WriteResult overwrites this file on every run that reaches it, so it holds only the
        /// latest outcome.
        /// </summary>
        private const string ResultFileName = "last_update_result.xml";
        private const string LogFileName = "updater.log";

        /// <summary>
        /// 86400 seconds is one day; Main uses it when the plan's timeout is missing, unparsable,
        /// zero or negative.
        /// </summary>
        private const int DefaultWaitTimeoutSeconds = 86400;
        /// <summary>
        /// Ten attempts with 500 ms between them give at most nine pauses, about 4.5 seconds of
        /// waiting per file copy or folder delete, before the last error is rethrown.
        /// </summary>
        private const int FileOperationRetryCount = 10;
        private const int FileOperationRetryDelayMs = 500;

        /// <summary>
        /// Log writes nothing while this is empty, so only messages logged after Main assigns it
        /// reach the file.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// These paths are relative to Contents\Windows and use backslashes; manifest entries must
        /// match one of them ignoring case, so a forward-slash spelling of the same file is
        /// rejected.
        /// </summary>
        private static readonly string[] RequiredNativePaths = new[]
        {
            "Native\\LicenseCore.dll",
            "Native\\libcrypto-4-x64.dll",
            "Native\\libssl-4-x64.dll"
        };

        /// <summary>
        /// Exit codes: 0 success, 1 any exception, 2 no plan file, 3 ZIP missing, 4 empty bundle
        /// folder, 5 acad still running at the timeout.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                TryConfigureConsole();

                // The base, Updates and Logs folders are created first because WriteResult and Log
                // write into them on every later path.
                string baseDir = GetBaseDir();
                Directory.CreateDirectory(baseDir);
                Directory.CreateDirectory(Path.Combine(baseDir, UpdatesFolderName));
                Directory.CreateDirectory(Path.Combine(baseDir, LogsFolderName));

                _logPath = Path.Combine(baseDir, LogsFolderName, LogFileName);

                string pendingPath = Path.Combine(baseDir, UpdatesFolderName, PendingFileName);

                Log("SolreDor updater started.");
                Log("Pending plan: " + pendingPath);

                if (!File.Exists(pendingPath))
                {
                    // The plan id and version are empty here because no plan has been read yet.
                    WriteResult(baseDir, "", "error", "Файл плана обновления не найден.", "");
                    Log("Pending plan was not found.");
                    return 2;
                }

                // Load throws on unreadable XML or a wrong root element, which reaches the catch
                // below and returns 1.
                UpdatePlan plan = UpdatePlan.Load(pendingPath);

                Log("Plan id: " + plan.PlanId);
                Log("Version: " + plan.LatestVersion);
                Log("Bundle directory: " + plan.BundleDirectory);
                Log("Zip path: " + plan.ZipPath);

                if (string.IsNullOrWhiteSpace(plan.ZipPath) || !File.Exists(plan.ZipPath))
                {
                    WriteResult(baseDir, plan.PlanId, "error", "Файл обновления не найден: " + plan.ZipPath, plan.LatestVersion);
                    Log("Update zip was not found.");
                    return 3;
                }

                if (string.IsNullOrWhiteSpace(plan.BundleDirectory))
                {
                    WriteResult(baseDir, plan.PlanId, "error", "Не удалось определить папку SolreDor.bundle.", plan.LatestVersion);
                    Log("Bundle directory is empty.");
                    return 4;
                }

                // Example: a plan value of 0 or a non-numeric text read as 0 gives 86400; a value
                // of 120 waits two minutes.
                int timeout = plan.WaitTimeoutSeconds <= 0 ? DefaultWaitTimeoutSeconds : plan.WaitTimeoutSeconds;

                if (!WaitForAutoCadToClose(timeout))
                {
                    WriteResult(baseDir, plan.PlanId, "error", "AutoCAD не был закрыт за отведенное время.", plan.LatestVersion);
                    Log("Timed out while waiting for AutoCAD to close.");
                    return 5;
                }

                // Any failure here, including a completed or failed rollback, surfaces as an
                // exception whose message the catch writes into the result file.
                ApplyBundleUpdate(baseDir, pendingPath, plan);

                WriteResult(baseDir, plan.PlanId, "success", "Обновление SolreDor успешно установлено.", plan.LatestVersion);
                Log("Update was applied successfully.");

                return 0;
            }
            catch (Exception ex)
            {
                try
                {
                    // The try block's base folder variable is out of scope here, so it is computed
                    // again.
                    string baseDir = GetBaseDir();
                    Directory.CreateDirectory(Path.Combine(baseDir, LogsFolderName));

                    // Covers an exception thrown before the log path was assigned in the try
                    // block.
                    if (string.IsNullOrWhiteSpace(_logPath))
                    {
                        _logPath = Path.Combine(baseDir, LogsFolderName, LogFileName);
                    }

                    Log("Fatal updater error: " + ex);
                    // The result gets an empty plan id because the plan may not have loaded.
                    WriteResult(baseDir, "", "error", ex.Message, "");
                }
                catch
                {
                }

                return 1;
            }
        }

        /// <summary>
        /// Validates the target and ZIP, extracts and checks the new bundle, backs up the old one,
        /// then swaps; only the steps after the backup are wrapped in rollback, so earlier failures
        /// leave the installed folder untouched.
        /// </summary>
        private static void ApplyBundleUpdate(string baseDir, string pendingPath, UpdatePlan plan)
        {
            // Resolves a relative plan path against the current directory so later name checks and
            // deletes use an absolute path.
            string bundleDir = Path.GetFullPath(plan.BundleDirectory);
            ValidateTargetBundleDirectory(bundleDir);
            // The hash is checked before extraction, so a changed ZIP is never unpacked.
            ValidateUpdateZip(plan);

            // Without a plan id a UTC timestamp names the staging folder and backup suffix, for
            // example 20240101120000.
            string planId = string.IsNullOrWhiteSpace(plan.PlanId)
                ? DateTime.UtcNow.ToString("yyyyMMddHHmmss")
                : plan.PlanId;

            string stagingRoot = Path.Combine(baseDir, UpdatesFolderName, "Staging", planId);
            string backupRoot = Path.Combine(baseDir, UpdatesFolderName, "Backups");
            string bundleName = Path.GetFileName(bundleDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The backup name is the bundle folder name, then a UTC timestamp, then the plan id,
            // for example SolreDor.bundle.20240101120000.42. Repeated runs of the same plan
            // therefore get separate backups as long as they are at least a second apart.
            string backupDir = Path.Combine(
                backupRoot,
                bundleName + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "." + planId);

            Directory.CreateDirectory(backupRoot);
            // ZipFile.ExtractToDirectory fails when a target file already exists, so leftovers
            // from an earlier run with the same id are removed first.
            DeleteDirectoryWithRetry(stagingRoot);

            Directory.CreateDirectory(Path.GetDirectoryName(stagingRoot));

            Log("Extracting update zip to staging: " + stagingRoot);
            // UTF-8 is used to decode entry names that the archive does not mark with an encoding.
            ZipFile.ExtractToDirectory(plan.ZipPath, stagingRoot, Encoding.UTF8);

            string extractedBundle = FindExtractedBundleDirectory(stagingRoot);
            // The new bundle is fully checked in staging before anything in the installed folder
            // changes.
            ValidateBundleContents(extractedBundle);

            Log("Creating backup: " + backupDir);
            // The backup must exist before the delete below, since rollback copies from it.
            CopyDirectory(bundleDir, backupDir);

            try
            {
                Log("Deleting current bundle: " + bundleDir);
                DeleteDirectoryWithRetry(bundleDir);

                Log("Copying new bundle from staging to target.");
                CopyDirectory(extractedBundle, bundleDir);

                // A failed check of the copied folder throws into the catch below and triggers
                // rollback.
                ValidateBundleContents(bundleDir);

                // The plan is removed only after the new folder passes validation, so a retry is
                // possible after any earlier failure.
                TryDelete(pendingPath);
                // A staging folder left behind is cleared by the next run, so failing to remove it
                // does not undo the verified replacement.
                try
                {
                    DeleteDirectoryWithRetry(stagingRoot);
                }
                catch
                {
                }

                Log("Replacement completed.");
            }
            catch (Exception replaceError)
            {
                // Rollback wipes whatever partial copy exists and restores the backup made above.
                Log("Replacement failed, starting rollback: " + replaceError);

                try
                {
                    DeleteDirectoryWithRetry(bundleDir);
                    CopyDirectory(backupDir, bundleDir);
                    // This checks only the folder name and the presence of PackageContents.xml and
                    // Contents\Windows, not the full file list.
                    ValidateTargetBundleDirectory(bundleDir);

                    Log("Rollback completed.");
                }
                catch (Exception rollbackError)
                {
                    Log("Rollback failed: " + rollbackError);

                    // The message names the backup folder so it can be restored by hand, and
                    // carries both error messages.
                    throw new InvalidOperationException(
                        "Обновление не установлено, откат тоже не удался. Backup: " + backupDir +
                        ". Ошибка обновления: " + replaceError.Message +
                        ". Ошибка отката: " + rollbackError.Message,
                        rollbackError);
                }

                throw new InvalidOperationException(
                    "Обновление не установлено. Старая версия восстановлена из backup. Причина: " + replaceError.Message,
                    replaceError);
            }
        }

        /// <summary>
        /// Checks that the path is set, exists, has a name ending in .bundle and has the basic
        /// bundle layout; each failure throws a different exception type.
        /// </summary>
        private static void ValidateTargetBundleDirectory(string bundleDir)
        {
            if (string.IsNullOrWhiteSpace(bundleDir))
            {
                throw new InvalidOperationException("Папка SolreDor.bundle не задана.");
            }

            if (!Directory.Exists(bundleDir))
            {
                throw new DirectoryNotFoundException("Папка SolreDor.bundle не найдена: " + bundleDir);
            }

            // Trailing separators are trimmed first, so C:\Plugins\SolreDor.bundle\ yields
            // SolreDor.bundle rather than an empty name.
            string bundleName = Path.GetFileName(
                bundleDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            if (string.IsNullOrWhiteSpace(bundleName) ||
                !bundleName.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Автообновление применяется только к установленной папке .bundle. Текущий путь: " + bundleDir);
            }

            if (!LooksLikeBundle(bundleDir))
            {
                throw new InvalidDataException("Установленная папка SolreDor.bundle имеет неполную структуру.");
            }
        }

        /// <summary>
        /// Searches in three steps, the staging root itself, then its immediate subfolders, then
        /// any *.bundle folder at any depth, and returns the first folder with the basic bundle
        /// layout.
        /// </summary>
        private static string FindExtractedBundleDirectory(string stagingRoot)
        {
            if (LooksLikeBundle(stagingRoot))
            {
                return stagingRoot;
            }

            foreach (string directory in Directory.GetDirectories(stagingRoot))
            {
                if (LooksLikeBundle(directory))
                {
                    return directory;
                }
            }

            // The recursive search also revisits the immediate subfolders, which already failed
            // above; only folders named *.bundle are considered at this depth.
            foreach (string directory in Directory.GetDirectories(stagingRoot, "*.bundle", SearchOption.AllDirectories))
            {
                if (LooksLikeBundle(directory))
                {
                    return directory;
                }
            }

            throw new InvalidDataException("В ZIP не найдена корректная папка SolreDor.bundle.");
        }

        /// <summary>
        /// A folder counts as a bundle when PackageContents.xml and a Contents\Windows folder both
        /// exist; nothing inside them is checked here.
        /// </summary>
        private static bool LooksLikeBundle(string dir)
        {
            return File.Exists(Path.Combine(dir, "PackageContents.xml")) &&
                   Directory.Exists(Path.Combine(dir, "Contents", "Windows"));
        }

        /// <summary>
        /// Throws on the first missing required file, then checks native file hashes against the
        /// manifest, then requires the Blocks and Data folders, in that order.
        /// </summary>
        private static void ValidateBundleContents(string bundleDir)
        {
            string windowsDir = Path.Combine(bundleDir, "Contents", "Windows");

            string[] requiredFiles =
            {
                "PackageContents.xml",
                Path.Combine("Contents", "Windows", "RoadHost.dll"),
                Path.Combine("Contents", "Windows", "AutocadPlugin.dll"),
                Path.Combine("Contents", "Windows", "PicketPlugin.dll"),
                Path.Combine("Contents", "Windows", "SolreDorUpdater.exe"),
                Path.Combine("Contents", "Windows", "BundleIntegrity.xml"),
                Path.Combine("Contents", "Windows", "Native", "LicenseCore.dll"),
                Path.Combine("Contents", "Windows", "Native", "libcrypto-4-x64.dll"),
                Path.Combine("Contents", "Windows", "Native", "libssl-4-x64.dll")
            };

            foreach (string relative in requiredFiles)
            {
                string fullPath = Path.Combine(bundleDir, relative);

                if (!File.Exists(fullPath))
                {
                    throw new InvalidDataException("Bundle неполный, не найден файл: " + fullPath);
                }
            }

            // The manifest's existence was checked by the loop above, so loading it here does not
            // fail for a missing file.
            ValidateNativeManifest(windowsDir);

            string blocksDir = Path.Combine(windowsDir, "Blocks");
            if (!Directory.Exists(blocksDir))
            {
                throw new InvalidDataException("Bundle неполный, не найдена папка Blocks.");
            }

            string dataDir = Path.Combine(windowsDir, "Data");
            if (!Directory.Exists(dataDir))
            {
                throw new InvalidDataException("Bundle неполный, не найдена папка Data.");
            }
        }

        /// <summary>
        /// BitConverter output looks like AB-CD-..., so removing the dashes leaves 64 uppercase hex
        /// characters for the 32-byte hash.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Rejects a plan whose hash is missing or not 64 hex characters before reading the ZIP at
        /// all.
        /// </summary>
        private static void ValidateUpdateZip(UpdatePlan plan)
        {
            if (!IsSha256(plan.ZipSha256))
            {
                throw new InvalidDataException("В плане обновления отсутствует корректный SHA-256 ZIP-файла.");
            }

            string actual = ComputeSha256(plan.ZipPath);
            // The plan hash is trimmed and compared ignoring case, so a lowercase hash with
            // surrounding whitespace still matches the uppercase computed value.
            if (!string.Equals(actual, plan.ZipSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ZIP-файл обновления изменен или поврежден после скачивания. Обновление отменено.");
            }
        }

        /// <summary>
        /// The manifest root must be BundleIntegrity with SchemaVersion exactly 1, and every child
        /// must be a File entry for one of the three native paths with a valid hash; since each
        /// path must appear and duplicates are rejected, a valid manifest lists exactly three
        /// files.
        /// </summary>
        private static void ValidateNativeManifest(string windowsDir)
        {
            string manifestPath = Path.Combine(windowsDir, "BundleIntegrity.xml");
            XElement root = XDocument.Load(manifestPath).Root;
            if (root == null ||
                root.Name.LocalName != "BundleIntegrity" ||
                !string.Equals((string)root.Attribute("SchemaVersion"), "1", StringComparison.Ordinal))
            {
                throw new InvalidDataException("BundleIntegrity.xml имеет неподдерживаемый формат.");
            }

            var recorded = new System.Collections.Generic.Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (XElement entry in root.Elements())
            {
                if (entry.Name.LocalName != "File")
                {
                    throw new InvalidDataException("BundleIntegrity.xml содержит неизвестный элемент.");
                }

                string relativePath = ((string)entry.Attribute("Path") ?? "").Trim();
                string sha256 = ((string)entry.Attribute("Sha256") ?? "").Trim();
                // Duplicate detection ignores case, so Native\LicenseCore.dll and
                // native\licensecore.dll count as the same entry.
                if (!IsRequiredNativePath(relativePath) || !IsSha256(sha256) || recorded.ContainsKey(relativePath))
                {
                    throw new InvalidDataException("BundleIntegrity.xml содержит некорректную запись native-файла.");
                }

                recorded.Add(relativePath, sha256);
            }

            // Each required native file is hashed on disk and compared with its recorded value,
            // ignoring case.
            foreach (string relativePath in RequiredNativePaths)
            {
                string expected;
                if (!recorded.TryGetValue(relativePath, out expected))
                {
                    throw new InvalidDataException("BundleIntegrity.xml не содержит обязательный native-файл: " + relativePath);
                }

                string actual = ComputeSha256(Path.Combine(windowsDir, relativePath));
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Bundle содержит измененный или поврежденный файл: " + relativePath);
                }
            }
        }

        private static bool IsRequiredNativePath(string relativePath)
        {
            foreach (string required in RequiredNativePaths)
            {
                if (string.Equals(required, relativePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts exactly 64 hex digits after trimming, in either case; null, blank, 63 or 65
        /// characters, or any non-hex character returns false.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64)
            {
                return false;
            }

            string text = value.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool isDigit = c >= '0' && c <= '9';
                bool isLowerHex = c >= 'a' && c <= 'f';
                bool isUpperHex = c >= 'A' && c <= 'F';
                if (!isDigit && !isLowerHex && !isUpperHex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies subfolders recursively before the files at each level, creating target folders as
        /// needed and overwriting existing files.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            DirectoryInfo source = new DirectoryInfo(sourceDir);

            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Папка не найдена: " + sourceDir);
            }

            Directory.CreateDirectory(targetDir);

            foreach (DirectoryInfo directory in source.GetDirectories())
            {
                string newTargetDir = Path.Combine(targetDir, directory.Name);
                CopyDirectory(directory.FullName, newTargetDir);
            }

            foreach (FileInfo file in source.GetFiles())
            {
                string targetFile = Path.Combine(targetDir, file.Name);
                CopyFileWithRetry(file.FullName, targetFile);
            }
        }

        private static void CopyFileWithRetry(string sourceFile, string targetFile)
        {
            for (int attempt = 1; attempt <= FileOperationRetryCount; attempt++)
            {
                try
                {
                    // The target folder is recreated on each attempt so a copy into a folder
                    // removed in between still succeeds.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                    File.Copy(sourceFile, targetFile, true);
                    return;
                }
                catch
                {
                    if (attempt == FileOperationRetryCount)
                    {
                        throw;
                    }

                    Thread.Sleep(FileOperationRetryDelayMs);
                }
            }
        }

        /// <summary>
        /// A blank or missing path returns quietly, which lets callers clean up folders that may
        /// not exist.
        /// </summary>
        private static void DeleteDirectoryWithRetry(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            for (int attempt = 1; attempt <= FileOperationRetryCount; attempt++)
            {
                try
                {
                    // Read-only files are cleared first because Directory.Delete fails on them.
                    ClearReadOnlyAttributes(path);
                    Directory.Delete(path, true);
                    return;
                }
                catch
                {
                    if (attempt == FileOperationRetryCount)
                    {
                        throw;
                    }

                    Thread.Sleep(FileOperationRetryDelayMs);
                }
            }
        }

        private static void ClearReadOnlyAttributes(string path)
        {
            // Errors on single files are ignored so one unreadable entry does not stop the rest
            // from being cleared.
            foreach (string filePath in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(filePath);

                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Polls every two seconds for processes named acad and returns true as soon as none are
        /// found, or false once the deadline passes.
        /// </summary>
        private static bool WaitForAutoCadToClose(int timeoutSeconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);

            while (DateTime.UtcNow < deadline)
            {
                // The name is matched without the .exe extension, as GetProcessesByName requires.
                Process[] processes = Process.GetProcessesByName("acad");

                if (processes == null || processes.Length == 0)
                {
                    return true;
                }

                Log("Waiting for acad.exe processes: " + processes.Length);

                // The Process objects are disposed each round because only their count is needed.
                foreach (Process process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }

                Thread.Sleep(2000);
            }

            return false;
        }

        /// <summary>
        /// Writes a fresh result document; status is either success or error, and empty values are
        /// stored as empty elements.
        /// </summary>
        private static void WriteResult(
            string baseDir,
            string planId,
            string status,
            string message,
            string latestVersion)
        {
            string resultPath = Path.Combine(baseDir, UpdatesFolderName, ResultFileName);

            Directory.CreateDirectory(Path.GetDirectoryName(resultPath));

            XDocument document = new XDocument(
                new XElement("UpdateResult",
                    new XElement("PlanId", planId ?? ""),
                    new XElement("Status", status ?? ""),
                    new XElement("LatestVersion", latestVersion ?? ""),
                    new XElement("Message", message ?? ""),
                    new XElement("CreatedUtc", DateTime.UtcNow.ToString("o")),
                    new XElement("Shown", "false")));

            SaveXml(document, resultPath);

            Log("Result written: " + status + " - " + message);
        }

        private static string GetBaseDir()
        {
            string appData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);

            return Path.Combine(appData, AppFolderName);
        }

        /// <summary>
        /// Appends one timestamped line per call and ignores any write failure, so logging can
        /// never stop an update.
        /// </summary>
        private static void Log(string message)
        {
            if (string.IsNullOrWhiteSpace(_logPath))
            {
                return;
            }

            try
            {
                // The timestamp uses local time with milliseconds, while the result file uses UTC.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                              " " +
                              message +
                              Environment.NewLine;

                File.AppendAllText(_logPath, line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the file and writes UTF-8 without a byte order mark.
        /// </summary>
        private static void SaveXml(XDocument document, string path)
        {
            using (StreamWriter writer = new StreamWriter(
                path,
                false,
                new UTF8Encoding(false)))
            {
                document.Save(writer);
            }
        }

        /// <summary>
        /// Any failure to delete is ignored and the file is left in place.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors from setting the console encodings are ignored, so a run with no console
        /// continues.
        /// </summary>
        private static void TryConfigureConsole()
        {
            try
            {
                Console.OutputEncoding = Encoding.UTF8;
                Console.InputEncoding = Encoding.UTF8;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Values read once from the plan XML; a missing element becomes an empty string and a
        /// missing or non-numeric timeout becomes 0.
        /// </summary>
        private sealed class UpdatePlan
        {
            public string PlanId { get; private set; }
            public string LatestVersion { get; private set; }
            public string BundleDirectory { get; private set; }
            public string ZipPath { get; private set; }
            public string ZipSha256 { get; private set; }
            public int WaitTimeoutSeconds { get; private set; }

            public static UpdatePlan Load(string path)
            {
                XDocument document = XDocument.Load(path);
                XElement root = document.Root;

                if (root == null || root.Name.LocalName != "UpdatePlan")
                {
                    throw new InvalidDataException("Некорректный файл плана обновления.");
                }

                // The plan's Sha256 element fills ZipSha256; every other property matches its
                // element name.
                return new UpdatePlan
                {
                    PlanId = Read(root, "PlanId"),
                    LatestVersion = Read(root, "LatestVersion"),
                    BundleDirectory = Read(root, "BundleDirectory"),
                    ZipPath = Read(root, "ZipPath"),
                    ZipSha256 = Read(root, "Sha256"),
                    WaitTimeoutSeconds = ReadInt(root, "WaitTimeoutSeconds")
                };
            }

            private static string Read(XElement root, string name)
            {
                XElement element = root.Element(name);
                // An element that is present but empty and one that is absent both give an empty
                // string.
                return element?.Value ?? "";
            }

            private static int ReadInt(XElement root, string name)
            {
                int value;

                // Text that is not a whole number, such as 12.5 or an empty string, gives 0.
                if (!int.TryParse(Read(root, name), out value))
                {
                    return 0;
                }

                return value;
            }
        }
    }
}
