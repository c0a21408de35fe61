/*
 * Stores the login and license key as JSON in one file, encrypted with DPAPI for the current
 * Windows user. Load yields null when the file is missing or when reading, decryption or
 * deserialization fails. Save overwrites the file and lets any failure propagate to the caller.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace AutocadPlugin.Support
{
    internal static class CredentialStore
    {
        public static Credentials Load()
        {
            try
            {
                if (!File.Exists(StoragePaths.CredentialsFile))
                    return null;

                byte[] enc = File.ReadAllBytes(StoragePaths.CredentialsFile);
                byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);

                return JsonConvert.DeserializeObject<Credentials>(
                    Encoding.UTF8.GetString(raw));
            }
            catch
            {
                return null;
            }
        }

        public static void Save(Credentials creds)
        {
            string json = JsonConvert.SerializeObject(creds);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StoragePaths.CredentialsFile, enc);
        }
    }

    /// <summary>
    /// Newtonsoft maps these properties by name. A stored JSON object without a field leaves that
    /// property null after Load.
    /// </summary>
    internal sealed class Credentials
    {
        public string Login { get; set; }
        public string LicenseKey { get; set; }
    }
}
