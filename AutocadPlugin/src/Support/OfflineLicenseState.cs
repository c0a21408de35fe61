/*
 * Keeps a local record that lets a license work offline for up to 7 calendar days after the last
 * online success. The record is a JSON payload signed with HMAC-SHA256, and the key is 32 random
 * bytes protected with DPAPI for the current Windows user and cached in memory. Validation checks,
 * in order, that the file exists, the signature matches, the id matches, the license hash matches
 * (with legacy migration), the clock has not moved back and the day limit holds. Each success
 * rewrites the record with a new LastSeenUtc.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutocadPlugin.Support
{
    internal static class OfflineLicenseState
    {
        private const int CurrentOfflineGraceDays = 7;
        private const int LegacyOfflineGraceDays = 2;
        private const int OfflineKeyLength = 32;
        /// <summary>
        /// DPAPI entropy: a different value makes the stored key unreadable, so a new key is
        /// generated and every existing state fails its signature.
        /// </summary>
        private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes("SolreDorin.OfflineStateKey.v2");
        private static readonly object SyncRoot = new object();
        private static byte[] _cachedKey;

        /// <summary>
        /// Called after a license is saved; it records now as both last online and last seen and
        /// hashes the normalized license.
        /// </summary>
        public static void CreateOfflineState(string hardwareHash)
        {
            LicenseState state = new LicenseState
            {
                LastOnlineUtc = DateTime.UtcNow,
                LastSeenUtc = DateTime.UtcNow,
                OfflineDaysUsed = 0,
                HardwareHash = hardwareHash,
                LicenseHash = ComputeLicenseHash(),
                LicenseHashVersion = 2
            };

            WriteState(state);
        }

        public static LicenseCheckResult2 ValidateOfflineState(string hardwareHash)
        {
            return Validate(hardwareHash, false);
        }

        public static LicenseCheckResult2 ValidateAndMigrateOfflineState(string hardwareHash)
        {
            return Validate(hardwareHash, true);
        }

        /// <summary>
        /// On a license hash mismatch: a version 2 state always fails as retryable. A legacy state
        /// that matches the raw-file hash migrates. A legacy state that matches neither hash
        /// migrates only when allowLegacyMigration is true, and otherwise fails as retryable with
        /// the restore flag set.
        /// </summary>
        private static LicenseCheckResult2 Validate(string hardwareHash, bool allowLegacyMigration)
        {
            if (!File.Exists(StoragePaths.OfflineStateFile))
            {
                return LicenseCheckResult2.Failure("Нужна онлайн-активация. Нажмите \"Попробовать бесплатно\".");
            }

            LicenseState state = ReadState();
            if (state == null)
            {
                return LicenseCheckResult2.Failure("Локальный файл лицензии поврежден. Нужна онлайн-проверка.");
            }

            // LicenseManager passes the install id here, and the comparison is ordinal and
            // case-sensitive.
            if (!SameText(state.HardwareHash, hardwareHash))
            {
                return LicenseCheckResult2.Failure("Эта лицензия относится к другой установке.");
            }

            string currentLicenseHash = ComputeLicenseHash();
            bool migratedLegacyHash = false;
            if (!SameText(state.LicenseHash, currentLicenseHash))
            {
                string currentRawLicenseHash = ComputeRawLicenseHash();
                if (state.LicenseHashVersion >= 2 ||
                    (!SameText(state.LicenseHash, currentRawLicenseHash) && !allowLegacyMigration))
                {
                    bool restoreCachedLicense = state.LicenseHashVersion < 2;
                    return LicenseCheckResult2.RetryableFailure("", restoreCachedLicense);
                }

                migratedLegacyHash = true;
                state.LicenseHash = currentLicenseHash;
                state.LicenseHashVersion = 2;
            }

            DateTime utcNow = DateTime.UtcNow;
            // A stored last-seen time more than 5 minutes in the future counts as a clock
            // rollback.
            if (utcNow.AddMinutes(5) < state.LastSeenUtc)
            {
                return LicenseCheckResult2.Failure("Обнаружено изменение даты или времени на компьютере.");
            }

            // Counts UTC calendar-date changes, not 24-hour spans. Example: last online on day 1
            // at 23:50; any time on day 8 gives 7 and passes, while day 9 gives 8 and fails. Max
            // keeps a future LastOnlineUtc from giving a negative count.
            int offlineDaysUsed = Math.Max(0, (int)Math.Floor((utcNow.Date - state.LastOnlineUtc.Date).TotalDays));
            if (offlineDaysUsed > CurrentOfflineGraceDays)
            {
                return LicenseCheckResult2.Failure("Лимит офлайн-режима исчерпан: " + CurrentOfflineGraceDays + " дней.");
            }

            // Advancing LastSeenUtc on each success raises the floor used by the rollback check.
            state.LastSeenUtc = utcNow;
            state.OfflineDaysUsed = offlineDaysUsed;
            if (migratedLegacyHash)
            {
                state.LicenseHash = currentLicenseHash;
                state.LicenseHashVersion = 2;
            }
            WriteState(state);
            return LicenseCheckResult2.Success(offlineDaysUsed);
        }

        /// <summary>
        /// A missing payload or signature, a signature mismatch or a parse error returns null,
        /// which Validate reports as a corrupted file.
        /// </summary>
        private static LicenseState ReadState()
        {
            try
            {
                string json = File.ReadAllText(StoragePaths.OfflineStateFile, Encoding.UTF8);
                SignedPayload envelope = Newtonsoft.Json.JsonConvert.DeserializeObject<SignedPayload>(json);
                if (envelope == null ||
                    string.IsNullOrWhiteSpace(envelope.Payload) ||
                    string.IsNullOrWhiteSpace(envelope.Signature))
                {
                    return null;
                }

                if (!SameText(ComputeSignature(envelope.Payload), envelope.Signature))
                {
                    return null;
                }

                return Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseState>(envelope.Payload);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Nothing here catches exceptions, so IO and key errors reach the caller.
        /// </summary>
        private static void WriteState(LicenseState state)
        {
            string payload = Newtonsoft.Json.JsonConvert.SerializeObject(state);
            SignedPayload envelope = new SignedPayload();
            envelope.Payload = payload;
            envelope.Signature = ComputeSignature(payload);
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(envelope);
            File.WriteAllText(
                StoragePaths.OfflineStateFile,
                json,
                Encoding.UTF8);
        }

        private static string ComputeSignature(string payload)
        {
            using (HMACSHA256 hmac = new HMACSHA256(GetKey()))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? "")));
            }
        }

        /// <summary>
        /// Returns a clone of the cached key so callers cannot change it. If the stored key is
        /// missing, unreadable or the wrong length, a new key is generated and saved, and any
        /// existing state file then fails its signature.
        /// </summary>
        private static byte[] GetKey()
        {
            lock (SyncRoot)
            {
                if (_cachedKey != null && _cachedKey.Length == OfflineKeyLength)
                {
                    return (byte[])_cachedKey.Clone();
                }

                byte[] protectedKey = LoadKey();
                byte[] key = protectedKey;
                if (key == null || key.Length != OfflineKeyLength)
                {
                    key = GenerateKey();
                    SaveKey(key);
                }

                _cachedKey = (byte[])key.Clone();
                return key;
            }
        }

        private static byte[] LoadKey()
        {
            try
            {
                if (!File.Exists(StoragePaths.OfflineStateKeyFile))
                {
                    return null;
                }

                byte[] protectedKey = File.ReadAllBytes(StoragePaths.OfflineStateKeyFile);
                // Current-user scope means another Windows user cannot unprotect the key; the
                // catch turns that into null and a new key.
                return ProtectedData.Unprotect(protectedKey, ProtectionEntropy, DataProtectionScope.CurrentUser);
            }
            catch
            {
                return null;
            }
        }

        private static byte[] GenerateKey()
        {
            byte[] key = new byte[OfflineKeyLength];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
            }

            return key;
        }

        private static void SaveKey(byte[] key)
        {
            byte[] protectedKey = ProtectedData.Protect(key, ProtectionEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StoragePaths.OfflineStateKeyFile, protectedKey);
        }

        /// <summary>
        /// Hashes the license JSON with lastRunUtc blanked, so changes to that field alone do not
        /// invalidate the offline state. Non-JSON content is hashed as is, and a missing file gives
        /// an empty string.
        /// </summary>
        private static string ComputeLicenseHash()
        {
            if (!File.Exists(StoragePaths.LicenseFile))
            {
                return "";
            }

            return HashString(NormalizeLicenseJson(File.ReadAllText(StoragePaths.LicenseFile, Encoding.UTF8)));
        }

        /// <summary>
        /// Hash of the raw file bytes, used only to recognize legacy states.
        /// </summary>
        private static string ComputeRawLicenseHash()
        {
            if (!File.Exists(StoragePaths.LicenseFile))
            {
                return "";
            }

            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(StoragePaths.LicenseFile))
            {
                return Convert.ToBase64String(sha256.ComputeHash(stream));
            }
        }

        private static string NormalizeLicenseJson(string licenseJson)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject license = Newtonsoft.Json.Linq.JObject.Parse(licenseJson);
                // Adds the property if it is absent, so every normalized form contains an empty
                // lastRunUtc.
                license["lastRunUtc"] = "";
                return Newtonsoft.Json.JsonConvert.SerializeObject(license);
            }
            catch
            {
                return licenseJson ?? "";
            }
        }

        private static string HashString(string payload)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(payload ?? "");
                return Convert.ToBase64String(sha256.ComputeHash(bytes));
            }
        }

        private static bool SameText(string left, string right)
        {
            return string.Equals(left ?? "", right ?? "", StringComparison.Ordinal);
        }
    }
}
