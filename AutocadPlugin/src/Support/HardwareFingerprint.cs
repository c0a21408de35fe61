/*
 * Collects seven machine and user identifiers and returns each one only as a SHA-256 hash: BIOS
 * UUID, registry MachineGuid, account domain SID, C: volume serial, user SID, CPU name and
 * computer name. Each helper that reads a source catches its own errors and yields an empty
 * string. Sha256 turns empty input and a set of placeholder values into an empty string, so a
 * source that is missing or uninformative shows up as an empty entry instead of an exception.
 * ToJson serializes the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace AutocadPlugin.Support
{
    internal static class HardwareFingerprint
    {
        /// <summary>
        /// Only the volume serial is wanted, so the name buffers are passed as null with size 0 and
        /// the two flag pointers as zero.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            IntPtr maximumComponentLength,
            IntPtr fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// The keys are fixed, and the dictionary is rebuilt on each call, so every call queries
        /// WMI, the registry and the volume again.
        /// </summary>
        public static Dictionary<string, string> CollectIdentifiers()
        {
            return new Dictionary<string, string>
            {
                { "biosUuidHash", Sha256(GetBiosUuid()) },
                { "machineGuidHash", Sha256(ReadRegistry(Registry.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid")) },
                { "windowsSidHash", Sha256(GetDomainSid()) },
                { "volumeSerialHash", Sha256(GetSystemDriveVolumeSerial()) },
                { "userSidHash", Sha256(GetCurrentUserSid()) },
                { "cpuModelHash", Sha256(ReadRegistry(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")) },
                { "computerNameHash", Sha256(Environment.MachineName) }
            };
        }

        public static string ToJson()
        {
            return JsonConvert.SerializeObject(CollectIdentifiers());
        }

        /// <summary>
        /// Example: " None " normalizes to "none" and returns "". Any other value, such as a
        /// MachineGuid, is hashed as UTF-8 and returned as 64 lowercase hex characters.
        /// </summary>
        private static string Sha256(string value)
        {
            string normalized = Normalize(value);

            // The input is already trimmed and lowercased, so these comparisons match the
            // placeholders in any casing and with surrounding spaces.
            if (string.IsNullOrWhiteSpace(normalized) ||
                normalized == "to be filled by o.e.m." ||
                normalized == "none" ||
                normalized == "unknown" ||
                normalized == "00000000-0000-0000-0000-000000000000" ||
                normalized == "ffffffff-ffff-ffff-ffff-ffffffffffff")
            {
                return "";
            }

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(normalized);
                var hash = sha.ComputeHash(bytes);
                // BitConverter produces dash-separated uppercase pairs; removing the dashes and
                // lowercasing leaves plain lowercase hex.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string Normalize(string value)
        {
            // Null becomes an empty string, so every caller's null result ends in the empty-hash
            // branch.
            return (value ?? "").Trim().ToLowerInvariant();
        }

        private static string ReadRegistry(RegistryKey root, string path, string name)
        {
            try
            {
                using (var key = root.OpenSubKey(path))
                {
                    if (key == null) return "";
                    var value = key.GetValue(name);
                    return Convert.ToString(value) ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        private static string GetBiosUuid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    // Only the first returned row is used; with no rows the loop falls through to
                    // the empty result.
                    foreach (ManagementObject mo in searcher.Get())
                        return Convert.ToString(mo["UUID"]) ?? "";
                }
            }
            catch { }

            return "";
        }

        private static string GetDomainSid()
        {
            try
            {
                var sid = WindowsIdentity.GetCurrent().User;
                if (sid == null) return "";
                // AccountDomainSid is null for SIDs that have no account-domain part, and that
                // case maps to an empty string.
                var domain = sid.AccountDomainSid;
                return domain == null ? "" : domain.Value;
            }
            catch
            {
                return "";
            }
        }

        private static string GetCurrentUserSid()
        {
            try
            {
                var sid = WindowsIdentity.GetCurrent().User;
                return sid == null ? "" : sid.Value;
            }
            catch
            {
                return "";
            }
        }

        private static string GetSystemDriveVolumeSerial()
        {
            try
            {
                uint serial;
                // The drive root is fixed as C:\, whatever the Windows directory's drive is.
                bool ok = GetVolumeInformation(
                    @"C:\",
                    null,
                    0,
                    out serial,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    null,
                    0);

                if (!ok) return "";
                // The serial is formatted as an unsigned decimal number before hashing.
                return serial.ToString();
            }
            catch
            {
                return "";
            }
        }
    }
}
