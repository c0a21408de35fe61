/*
 * Keeps a single install secret string in a file encrypted with DPAPI in the current-user scope,
 * so it can be decrypted only under the same Windows account. Load returns null when the file is
 * absent or when reading or decryption fails. Save lets errors propagate and stores a null secret
 * as an empty string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutocadPlugin.Support
{
    internal static class InstallSecretStore
    {
        public static string Load()
        {
            try
            {
                if (!File.Exists(StoragePaths.InstallSecretFile))
                    return null;

                byte[] enc = File.ReadAllBytes(StoragePaths.InstallSecretFile);
                byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch
            {
                return null;
            }
        }

        public static void Save(string installSecret)
        {
            byte[] raw = Encoding.UTF8.GetBytes(installSecret ?? "");
            byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StoragePaths.InstallSecretFile, enc);
        }
    }
}
