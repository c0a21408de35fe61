/*
 * Decides whether the plugin may run and keeps the message that explains why, in static fields
 * guarded by SyncRoot. A decision starts with the bundle integrity check. It then tries an online
 * check through LicenseClient when an install id exists, and falls back to the signed local
 * offline state when the server cannot be reached. Every blocking path passes its text through
 * DescribeError, and a network failure starts a 15-minute back-off during which no online check is
 * attempted. Update handling runs alongside: CheckForUpdates stores a pending update,
 * PromptUpdateDownloadIfNeeded hands it to UpdateInstaller, and TryConsumeUpdateResult reads the
 * updater's XML result once and marks it shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using AutocadPlugin.Support;

namespace AutocadPlugin.Services.Licensing
{
    public static class LicenseManager
    {
        /// <summary>
        /// Only flag and message updates run under this lock; network and file calls run outside
        /// it, so two threads can run validations at the same time.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Starts at Exact, which IsAllowed treats as denied. SetAllowed writes Fuzzy and
        /// SetBlocked writes Prefix, so any value but Fuzzy blocks.
        /// </summary>
        private static LookupMode _state = LookupMode.Exact;
        private static string _message = "Лицензия еще не проверена.";
        /// <summary>
        /// Stays empty until CheckForUpdates finds an update that is not yet downloaded, and is
        /// cleared again after a successful download.
        /// </summary>
        private static string _updateMessage = "";
        /// <summary>
        /// Written by CheckForUpdates and read by PromptUpdateDownloadIfNeeded, always under
        /// SyncRoot.
        /// </summary>
        private static UpdateInfo _pendingUpdate;
        /// <summary>
        /// This flag and the two after it are never reset, so each guarded action runs at most once
        /// per process.
        /// </summary>
        private static bool _startupChecked;
        private static bool _updateCheckedThisSession;
        private static bool _updatePromptedThisSession;
        private const string TestUpdateServerEnvVar = "SOLREDOR_TEST_UPDATE_SERVER";
        private const string WaTgSupportMessage = "Для связи: WA/Tg +7 700 555 01 01.";
        private const string TrialExpiredMessage =
            "Пробный период SolreDor истек. Для продления лицензии напишите в WA/Tg: +7 700 555 01 01.";
        private const string LicenseExpiredMessage =
            "Пробный период плагина истек. Для продления лицензии напишите в WA/Tg: +7 700 555 01 01.";

        public static string Message
        {
            get { return _message; }
        }

        public static string UpdateMessage
        {
            get { return _updateMessage; }
        }

        public static bool IsAllowed
        {
            // Only Fuzzy, set by SetAllowed, counts as allowed.
            get { return _state == LookupMode.Fuzzy; }
        }

        public static string CurrentInstallId
        {
            // Reads license.dat on every access, so the value follows the most recently saved
            // license.
            get { return GetInstallId(); }
        }

        public static string CurrentSessionId
        {
            get { return _sessionId; }
        }

        /// <summary>
        /// Offers the pending update at most once per session and returns whatever UpdateInstaller
        /// reports about opening the downloads folder. With no pending update, or after an earlier
        /// prompt, it returns false at once.
        /// </summary>
        public static bool PromptUpdateDownloadIfNeeded()
        {
            UpdateInfo update;
            bool downloaded;
            bool shouldOpenDownloads;
            lock (SyncRoot)
            {
                if (_updatePromptedThisSession)
                {
                    return false;
                }

                update = _pendingUpdate;
                if (update == null)
                {
                    return false;
                }

                // Set under the lock before the installer runs, so a concurrent caller, or a later
                // call after a cancelled or failed attempt, returns false.
                _updatePromptedThisSession = true;
            }

            shouldOpenDownloads = UpdateInstaller.TryUpdate(update, GetUpdateServerBaseUrl(), out downloaded);
            if (downloaded)
            {
                // Storing the update key lets IsUpdateAlreadyDownloaded suppress the same update
                // on the next CheckForUpdates.
                MarkUpdateDownloaded(update);
                lock (SyncRoot)
                {
                    _pendingUpdate = null;
                    _updateMessage = "";
                }
            }

            return shouldOpenDownloads;
        }

        /// <summary>
        /// Returns true only once per result file. It returns false when the file is missing, has
        /// no UpdateResult root, already has Shown set to true, or throws anywhere. Otherwise it
        /// builds the message and writes Shown back.
        /// </summary>
        public static bool TryConsumeUpdateResult(out string message, out bool isError)
        {
            message = "";
            isError = false;

            try
            {
                string resultFile = StoragePaths.LastUpdateResultFile;
                if (!File.Exists(resultFile))
                {
                    return false;
                }

                XDocument resultDoc;
                // BOM detection is on, so a byte-order mark in the file overrides the UTF-8
                // default.
                using (StreamReader reader = new StreamReader(resultFile, Encoding.UTF8, true))
                {
                    resultDoc = XDocument.Load(reader);
                }

                XElement root = resultDoc.Root;
                if (root == null || !string.Equals(root.Name.LocalName, "UpdateResult", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (ParseBool(GetXmlValue(root, "Shown")))
                {
                    return false;
                }

                string status = (GetXmlValue(root, "Status") ?? "").Trim();
                string latestVersion = (GetXmlValue(root, "LatestVersion") ?? "").Trim();
                string errorMessage = DecodeUpdaterText(GetXmlValue(root, "Message")).Trim();

                // Any status other than "success" (case-insensitive) is an error, and that
                // includes an empty or missing status.
                isError = !string.Equals(status, "success", StringComparison.OrdinalIgnoreCase);
                message = BuildUpdateResultMessage(status, latestVersion, errorMessage, isError);

                // The result is marked shown before the caller displays anything, so the message
                // appears at most once even if the caller never shows it.
                MarkUpdateResultShown(resultFile, resultDoc);
                if (isError)
                {
                    // Deleting the download state makes IsUpdateAlreadyDownloaded return false, so
                    // a later CheckForUpdates can offer the same update again.
                    DeleteDownloadedUpdateState();
                    lock (SyncRoot)
                    {
                        // Stops PromptUpdateDownloadIfNeeded from prompting again in the session
                        // where an install failed.
                        _updatePromptedThisSession = true;
                    }
                }

                return !string.IsNullOrWhiteSpace(message);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The flag is set under the lock before any work starts, so a second caller returns at
        /// once even while the first is still validating.
        /// </summary>
        public static void StartupCheck()
        {
            lock (SyncRoot)
            {
                if (_startupChecked)
                {
                    return;
                }

                _startupChecked = true;
            }

            ValidateOrActivate();
            // CheckForUpdates has its own once-per-session guard, so it does not run twice when
            // ValidateOrActivate has already called it.
            CheckForUpdates();
        }

        /// <summary>
        /// Returns at once if already allowed. Otherwise it reruns the full validation, which may
        /// reach the network.
        /// </summary>
        public static bool EnsureAllowed()
        {
            if (IsAllowed)
            {
                return true;
            }

            ValidateOrActivate();
            return IsAllowed;
        }

        /// <summary>
        /// Requests a trial with only the hardware fingerprint. A definite server answer clears the
        /// back-off even when it is a refusal, because the server was reached; an offline result or
        /// an exception starts the back-off.
        /// </summary>
        public static bool StartTrial(out string message)
        {
            try
            {
                if (!BundleIntegrity.VerifyBundle(out message))
                {
                    SetBlocked(message);
                    return false;
                }

                LicenseClient client = new LicenseClient(GetBaseUrl());
                LicenseCheckResult trial = client.A(HardwareFingerprint.ToJson());
                if (!trial.IsOk)
                {
                    if (trial.IsOffline)
                    {
                        MarkOnlineCheckUnavailable();
                    }
                    else
                    {
                        MarkOnlineCheckSucceeded();
                    }

                    message = trial.IsOffline ? "Для первой активации нужен интернет." : DescribeError(trial.Error);
                    SetBlocked(message);
                    return false;
                }

                // On failure SaveLicense has already blocked and set the message.
                if (!SaveLicense(trial, out message))
                {
                    return false;
                }

                MarkOnlineCheckSucceeded();
                CheckForUpdates();
                message = "Пробный период активирован. ID: " + trial.Response.install_id;
                return true;
            }
            catch (Exception ex)
            {
                MarkOnlineCheckUnavailable();
                message = "Не удалось активировать пробный период: " + ex.Message;
                SetBlocked(message);
                return false;
            }
        }

        /// <summary>
        /// With no install id, or while the back-off is active, it goes straight to the local
        /// offline check. A definite server refusal blocks without falling back. Only an offline
        /// result or an exception falls through to ValidateExistingLicense.
        /// </summary>
        private static void ValidateOrActivate()
        {
            string plugins;
            if (!BundleIntegrity.VerifyBundle(out plugins))
            {
                SetBlocked(plugins);
                return;
            }

            string installId = GetInstallId();
            string installSecret = InstallSecretStore.Load();

            if (!string.IsNullOrWhiteSpace(installId))
            {
                if (IsOfflineRetryBlocked())
                {
                    ValidateExistingLicense();
                    return;
                }

                try
                {
                    LicenseClient client = new LicenseClient(GetBaseUrl());
                    // A stored install secret selects the three-argument overload; an empty secret
                    // selects the two-argument one.
                    LicenseCheckResult license = string.IsNullOrWhiteSpace(installSecret)
                        ? client.A(installId, HardwareFingerprint.ToJson())
                        : client.A(installId, installSecret, HardwareFingerprint.ToJson());
                    if (license.IsOk)
                    {
                        MarkOnlineCheckSucceeded();
                        string LogError;
                        if (!SaveLicense(license, out LogError))
                        {
                            SetBlocked(LogError);
                        }
                        else
                        {
                            CheckForUpdates();
                        }

                        return;
                    }

                    // A definite server answer blocks even when the local license would still pass
                    // offline.
                    if (!license.IsOffline)
                    {
                        MarkOnlineCheckSucceeded();
                        SetBlocked(license.Error);
                        return;
                    }

                    MarkOnlineCheckUnavailable();
                }
                catch
                {
                    MarkOnlineCheckUnavailable();
                }
            }

            // Reached when no install id exists, or after the server could not be reached or
            // threw.
            ValidateExistingLicense();
        }

        /// <summary>
        /// Gate for each command that does not read _state. It runs the bundle check, then native
        /// license validation, then a module or feature check. An empty name or "autocad" checks
        /// the autocad module; any other name is checked as a feature. Any failure also blocks the
        /// global state.
        /// </summary>
        public static bool VerifyCommandAccess(string featureName)
        {
            string plugins;
            if (!BundleIntegrity.VerifyBundle(out plugins))
            {
                SetBlocked(plugins);
                return false;
            }

            NativeResult verification = NativeLicenseCore.ValidateLicense();
            if (!verification.IsOk)
            {
                SetBlocked("Локальная лицензия недействительна: " + verification.Message);
                return false;
            }

            NativeResult featureVerification = string.IsNullOrWhiteSpace(featureName) ||
                                      string.Equals(featureName, "autocad", StringComparison.OrdinalIgnoreCase)
                ? NativeLicenseCore.CheckModule("autocad")
                : NativeLicenseCore.CheckFeature(featureName);
            if (!featureVerification.IsOk)
            {
                SetBlocked("Эта функция недоступна по вашей лицензии: " + featureVerification.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Session heartbeat. Without an install id or a secret it returns true and never calls the
        /// network. During the back-off, or inside the interval, it answers from the cached
        /// _sessionBlocked flag. The interval is 2 minutes when unblocked and 30 seconds when
        /// blocked. Example: unblocked, last heartbeat at 10:00; a call at 10:01:30 answers from
        /// cache, a call at 10:02:00 contacts the server.
        /// </summary>
        public static bool EnsureSessionAllowed()
        {
            if (!IsAllowed)
            {
                return false;
            }

            string installId = GetInstallId();
            string installSecret = InstallSecretStore.Load();
            if (string.IsNullOrWhiteSpace(installId) || string.IsNullOrWhiteSpace(installSecret))
            {
                return true;
            }

            if (IsOfflineRetryBlocked())
            {
                if (_sessionBlocked)
                {
                    SetBlocked(string.IsNullOrWhiteSpace(_sessionBlockedReason) ? "Сессия заблокирована." : _sessionBlockedReason);
                    return false;
                }

                return true;
            }

            DateTime utcNow = DateTime.UtcNow;
            TimeSpan interval = _sessionBlocked ? SessionRetryBlockedInterval : SessionHeartbeatInterval;
            if (utcNow - _lastSessionHeartbeatUtc < interval)
            {
                if (_sessionBlocked)
                {
                    SetBlocked(string.IsNullOrWhiteSpace(_sessionBlockedReason) ? "Сессия заблокирована." : _sessionBlockedReason);
                    return false;
                }

                return true;
            }

            // The timestamp is recorded before the call, so a failing or slow server is not
            // retried on every command inside the interval.
            _lastSessionHeartbeatUtc = utcNow;
            try
            {
                LicenseClient client = new LicenseClient(GetBaseUrl());
                LicenseCheckResult session = client.A(installId, installSecret, HardwareFingerprint.ToJson(), CurrentSessionId);
                if (session.IsOk)
                {
                    MarkOnlineCheckSucceeded();
                    _sessionBlocked = false;
                    _sessionBlockedReason = "";
                    return true;
                }

                // An offline answer keeps the previous verdict instead of blocking a running
                // session.
                if (session.IsOffline)
                {
                    MarkOnlineCheckUnavailable();
                    if (_sessionBlocked)
                    {
                        SetBlocked(string.IsNullOrWhiteSpace(_sessionBlockedReason) ? "Session is blocked." : _sessionBlockedReason);
                        return false;
                    }

                    return true;
                }

                MarkOnlineCheckSucceeded();
                // Stays blocked until a later heartbeat gets an OK answer; until then every call
                // inside the 30-second interval returns false.
                _sessionBlocked = true;
                _sessionBlockedReason = DescribeError(session.Error);
                SetBlocked(_sessionBlockedReason);
                return false;
            }
            catch
            {
                MarkOnlineCheckUnavailable();
                if (_sessionBlocked)
                {
                    SetBlocked(string.IsNullOrWhiteSpace(_sessionBlockedReason) ? "Сессия заблокирована." : _sessionBlockedReason);
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Decodes and writes license.dat, stores the install secret if one was returned, validates
        /// with NativeLicenseCore, and then creates a fresh offline state. The order matters
        /// because native validation, GetInstallId and the offline license hash all read the file
        /// just written. Invalid base64 throws FormatException to the caller.
        /// </summary>
        private static bool SaveLicense(LicenseCheckResult activation, out string message)
        {
            if (activation.Response == null || string.IsNullOrWhiteSpace(activation.Response.license_dat_base64))
            {
                message = "Сервер не вернул license.dat.";
                SetBlocked(message);
                return false;
            }

            byte[] licenseBytes = Convert.FromBase64String(activation.Response.license_dat_base64);
            File.WriteAllBytes(StoragePaths.LicenseFile, licenseBytes);
            if (!string.IsNullOrWhiteSpace(activation.Response.install_secret))
            {
                InstallSecretStore.Save(activation.Response.install_secret);
            }

            NativeResult verification = NativeLicenseCore.ValidateLicense();
            if (!verification.IsOk)
            {
                message = "Не удалось проверить license.dat: " + verification.Message;
                SetBlocked(message);
                return false;
            }

            // The install id from the new file goes into the offline state's hardware-hash slot,
            // which is the value ValidateExistingLicense later passes in for comparison.
            OfflineLicenseState.CreateOfflineState(GetInstallId() ?? "");
            message = "Лицензия активна. ID: " + GetInstallId();
            SetAllowed(message);
            return true;
        }

        /// <summary>
        /// Local-only path. A valid offline state still needs native license validation. A
        /// non-retryable offline failure blocks with its own message. A retryable failure triggers
        /// native validation and then a second offline pass that may migrate the stored hash. Any
        /// exception blocks.
        /// </summary>
        private static void ValidateExistingLicense()
        {
            try
            {
                LicenseCheckResult2 offline = OfflineLicenseState.ValidateOfflineState(GetInstallId() ?? "");
                if (!offline.IsOk)
                {
                    if (!offline.CanRetryAfterLocalLicense)
                    {
                        SetBlocked(offline.Message);
                        return;
                    }

                    NativeResult verification = NativeLicenseCore.ValidateLicense();
                    if (!verification.IsOk)
                    {
                        SetBlocked("Лицензия недействительна: " + verification.Message);
                        return;
                    }

                    // The second pass lets a legacy state adopt the current normalized license
                    // hash.
                    offline = OfflineLicenseState.ValidateAndMigrateOfflineState(GetInstallId() ?? "");
                    if (!offline.IsOk)
                    {
                        SetBlocked(offline.Message);
                        return;
                    }

                    SetAllowed("Офлайн-режим. ID: " + GetInstallId());
                    return;
                }

                NativeResult signedVerification = NativeLicenseCore.ValidateLicense();
                if (!signedVerification.IsOk)
                {
                    SetBlocked("Лицензия недействительна: " + signedVerification.Message);
                    return;
                }

                SetAllowed("Офлайн-режим. ID: " + GetInstallId());
            }
            catch (Exception ex)
            {
                SetBlocked("Ошибка проверки лицензии: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs once per session, and the flag is set before the network call, so a failed check is
        /// not repeated. It stores a pending update only when one is available, has a version, and
        /// its key is not already recorded as downloaded.
        /// </summary>
        private static void CheckForUpdates()
        {
            lock (SyncRoot)
            {
                if (_updateCheckedThisSession)
                {
                    return;
                }

                _updateCheckedThisSession = true;
            }

            LicenseClient client = new LicenseClient(GetUpdateServerBaseUrl());

            UpdateInfo result = client.a(GetBundleVersion());
            if (result == null || !result.update_available || string.IsNullOrWhiteSpace(result.latest_version))
            {
                return;
            }

            // A matching downloaded key means the update message is never set for this update.
            if (IsUpdateAlreadyDownloaded(result))
            {
                return;
            }

            // The message text depends on whether the server marks the update as required, and it
            // appends the download URL when one is given.
            string text = result.required
                ? "Доступна обязательная новая версия SolreDor " + result.latest_version + "."
                : "Доступна новая версия SolreDor " + result.latest_version + ".";
            if (!string.IsNullOrWhiteSpace(result.download_url))
            {
                text = text + " Обновление можно скачать: " + result.download_url;
            }

            lock (SyncRoot)
            {
                _pendingUpdate = result;
                _updateMessage = text;
            }
        }

        private static string GetBundleVersion()
        {
            Version version = typeof(LicenseManager).Assembly.GetName().Version;
            // An empty string is sent when the assembly has no version.
            return version == null ? "" : version.ToString();
        }

        private static string GetUpdateServerBaseUrl()
        {
            try
            {
                string raw = Environment.GetEnvironmentVariable(TestUpdateServerEnvVar);
                Uri parsed;
                if (!string.IsNullOrWhiteSpace(raw) && Uri.TryCreate(raw.Trim(), UriKind.Absolute, out parsed))
                {
                    if (parsed.IsLoopback || string.Equals(parsed.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        return parsed.GetLeftPart(UriPartial.Authority);
                    }
                }
            }
            catch
            {
                // Malformed test override must never break production startup.
            }

            return GetBaseUrl();
        }

        /// <summary>
        /// A missing or unreadable state file, or a null update, returns false, so the update is
        /// offered again.
        /// </summary>
        private static bool IsUpdateAlreadyDownloaded(UpdateInfo update)
        {
            try
            {
                if (update == null || !File.Exists(StoragePaths.UpdateStateFile))
                {
                    return false;
                }

                JObject state = JObject.Parse(File.ReadAllText(StoragePaths.UpdateStateFile));
                string lastKey = Convert.ToString(state["downloaded_update_key"]) ?? "";
                // The comparison ignores case, so the differently cased SHA-256 text in
                // GetPendingUpdateKey still matches.
                return string.Equals(lastKey, GetPendingUpdateKey(update), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only downloaded_update_key is read back, by IsUpdateAlreadyDownloaded.
        /// </summary>
        private static void MarkUpdateDownloaded(UpdateInfo update)
        {
            try
            {
                JObject state = new JObject
                {
                    ["downloaded_update_key"] = GetPendingUpdateKey(update),
                    ["latest_version"] = update == null ? "" : (update.latest_version ?? ""),
                    ["sha256"] = update == null ? "" : (update.sha256 ?? ""),
                    ["download_url"] = update == null ? "" : (update.download_url ?? ""),
                    ["downloaded_at_utc"] = DateTime.UtcNow.ToString("o")
                };

                File.WriteAllText(StoragePaths.UpdateStateFile, state.ToString());
            }
            catch
            {
                // No state write failures are allowed to break AutoCAD.
            }
        }

        /// <summary>
        /// Success gives a headline plus a version line when the version is known. Failure gives a
        /// headline, optional status and error lines, and always the updater log path.
        /// </summary>
        private static string BuildUpdateResultMessage(string status, string latestVersion, string errorMessage, bool isError)
        {
            if (!isError)
            {
                string successLine = string.IsNullOrWhiteSpace(latestVersion) ? "" : "\nВерсия: " + latestVersion;
                return "Обновление SolreDor успешно завершено." + successLine;
            }

            string statusLine = string.IsNullOrWhiteSpace(status) ? "" : "\nСтатус: " + status;
            string errorLine = string.IsNullOrWhiteSpace(errorMessage) ? "" : "\n\nОшибка: " + errorMessage;
            return "Обновление SolreDor не удалось установить.\nСтарая версия осталась рабочей." +
                   statusLine +
                   errorLine +
                   "\n\nЛог: " + StoragePaths.UpdateLogFile;
        }

        /// <summary>
        /// Adds or replaces the Shown and ShownUtc elements and rewrites the file as UTF-8 without
        /// a BOM; the caller's XDocument is changed in place.
        /// </summary>
        private static void MarkUpdateResultShown(string resultFile, XDocument resultDoc)
        {
            try
            {
                XElement root = resultDoc.Root;
                if (root == null)
                {
                    return;
                }

                root.SetElementValue("Shown", "true");
                root.SetElementValue("ShownUtc", DateTime.UtcNow.ToString("o"));

                using (StreamWriter writer = new StreamWriter(resultFile, false, new UTF8Encoding(false)))
                {
                    resultDoc.Save(writer);
                }
            }
            catch
            {
                // The updater already finished; this persistence must not affect AutoCAD.
            }
        }

        private static void DeleteDownloadedUpdateState()
        {
            try
            {
                if (File.Exists(StoragePaths.UpdateStateFile))
                {
                    File.Delete(StoragePaths.UpdateStateFile);
                }
            }
            catch
            {
            }
        }

        private static string GetXmlValue(XElement root, string name)
        {
            // A missing element or root gives an empty string, never null.
            return root == null ? "" : (root.Element(name)?.Value ?? "");
        }

        private static bool ParseBool(string value)
        {
            bool result;
            // Only text that parses as true gives true; empty, null or anything unparseable gives
            // false.
            return bool.TryParse(value, out result) && result;
        }

        private static string DecodeUpdaterText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // Repairs UTF-8 Cyrillic text that was read as windows-1251.
            if (!value.Contains("Р") && !value.Contains("С"))
            {
                return value;
            }

            try
            {
                // Re-encoding to windows-1251 bytes and decoding as UTF-8 reverses the wrong
                // decoding. If code page 1251 is unavailable, the catch returns the input.
                byte[] bytes = Encoding.GetEncoding(1251).GetBytes(value);
                string decoded = Encoding.UTF8.GetString(bytes);
                return string.IsNullOrWhiteSpace(decoded) ? value : decoded;
            }
            catch
            {
                return value;
            }
        }

        private static string GetPendingUpdateKey(UpdateInfo update)
        {
            if (update == null)
            {
                return "";
            }

            // Builds "version|HASH|url" from trimmed parts with the hash upper-cased; example: "
            // 2.1 ", "ab12", null gives "2.1|AB12|". The outer Trim does not remove the trailing
            // separator.
            return ((update.latest_version ?? "").Trim() + "|" +
                    (update.sha256 ?? "").Trim().ToUpperInvariant() + "|" +
                    (update.download_url ?? "").Trim()).Trim();
        }

        /// <summary>
        /// New for each process, 32 hex digits without dashes, and sent with every heartbeat.
        /// </summary>
        private static readonly string _sessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// MinValue makes the first heartbeat always reach the network.
        /// </summary>
        private static DateTime _lastSessionHeartbeatUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue means no back-off is active.
        /// </summary>
        private static DateTime _blockedRetryNotBeforeUtc = DateTime.MinValue;
        private static bool _sessionBlocked;
        private static string _sessionBlockedReason = "";
        private static readonly TimeSpan SessionHeartbeatInterval = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan SessionRetryBlockedInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Back-off length after any failed or unreachable online check.
        /// </summary>
        private static readonly TimeSpan BlockedRetryInterval = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Parses license.dat as JSON and reads installId. A missing file, invalid JSON or a
        /// missing property gives an empty string.
        /// </summary>
        private static string GetInstallId()
        {
            try
            {
                if (!File.Exists(StoragePaths.LicenseFile))
                {
                    return "";
                }

                JObject json = JObject.Parse(File.ReadAllText(StoragePaths.LicenseFile));
                return Convert.ToString(json["installId"]) ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static bool IsOfflineRetryBlocked()
        {
            lock (SyncRoot)
            {
                return DateTime.UtcNow < _blockedRetryNotBeforeUtc;
            }
        }

        private static void MarkOnlineCheckUnavailable()
        {
            lock (SyncRoot)
            {
                // Every failure restarts the full 15-minute window from now.
                _blockedRetryNotBeforeUtc = DateTime.UtcNow.Add(BlockedRetryInterval);
            }
        }

        private static void MarkOnlineCheckSucceeded()
        {
            lock (SyncRoot)
            {
                _blockedRetryNotBeforeUtc = DateTime.MinValue;
            }
        }

        private static void SetAllowed(string message)
        {
            lock (SyncRoot)
            {
                _state = LookupMode.Fuzzy;
                _message = message;
            }
        }

        private static void SetBlocked(string message)
        {
            lock (SyncRoot)
            {
                _state = LookupMode.Prefix;
                // DescribeError is applied here as well, so callers may pass raw server text.
                _message = DescribeError(message);
            }
        }

        /// <summary>
        /// Maps raw messages to user text with ordered case-insensitive substring checks, and the
        /// first match wins. Null or blank text gives the trial-expired text. Example: "Trial
        /// expired; server denied" matches "expired" first, not the server-denied branch. Text that
        /// matches nothing is returned unchanged.
        /// </summary>
        private static string DescribeError(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return TrialExpiredMessage;
            }

            if (message.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("истек", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return TrialExpiredMessage;
            }

            if (message.IndexOf("offline_state.dat is missing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Online license check is required", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Нужна онлайн-активация. Нажмите \"Попробовать бесплатно\".";
            }

            if (message.IndexOf("offline_state.dat was changed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Локальный файл лицензии поврежден. Нужна онлайн-проверка.";
            }

            if (message.IndexOf("belongs to another installation", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Эта лицензия относится к другой установке. " + WaTgSupportMessage;
            }

            if (message.IndexOf("Trial already used", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Бесплатный 30-дневный период уже был использован на этом устройстве. " +
                       WaTgSupportMessage;
            }

            if (message.IndexOf("License is blocked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Session blocked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Лицензия заблокирована. " + WaTgSupportMessage;
            }

            if (message.IndexOf("Unknown install id", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Invalid install secret", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Install secret is required", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Нужна повторная онлайн-активация. Нажмите \"Попробовать бесплатно\".";
            }

            if (message.IndexOf("Fingerprint mismatch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("another Windows user", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("another machine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("User mismatch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Лицензия привязана к другому пользователю или компьютеру. " + WaTgSupportMessage;
            }

            if (message.IndexOf("Another user session is active", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Лицензия уже используется в другой сессии.";
            }

            if (message.IndexOf("License signing key is not configured", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Сервер лицензий еще не настроен. " + WaTgSupportMessage;
            }

            // Both words must appear somewhere in the message, in any order.
            if (message.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0 &&
                message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Сервер отклонил запрос: " + message;
            }

            if (message.IndexOf("clock rollback", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Обнаружено изменение даты или времени на компьютере.";
            }

            return message;
        }

        /// <summary>
        /// Fixed licensing endpoint, also used as the update server unless a loopback override
        /// applies.
        /// </summary>
        private static string GetBaseUrl()
        {
            return "https://licensing.example";
        }
    }
}
