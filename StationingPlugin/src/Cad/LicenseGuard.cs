/*
 * Gates the picket command behind a chain of checks that stops at the first failure. Bundle files
 * must exist beside the executing assembly, and the three native libraries must match fixed
 * SHA-256 digests before they are loaded from the Native subfolder. The native core must then
 * accept the local license and the "picket" module. Last, a license manager type found by
 * reflection must approve the session and the "picket_axis" command. Every failure goes through
 * Block, which prints the reason in the active drawing and returns false, so ValidateLicense is
 * true only when every step passes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Cad
{
    internal static class LicenseGuard
    {
        /// <summary>
        /// Module name the LN_ DllImport declarations bind to; ValidateLicense loads it by full
        /// path from the Native folder before either LN_ function is called.
        /// </summary>
        private const string LicenseCoreDll = "LicenseCore.dll";
        /// <summary>
        /// Expected digests in uppercase hex; CheckBundleFiles compares them with ComputeSha256
        /// output, ignoring case.
        /// </summary>
        private const string LicenseCoreSha256 = "35A7DF1463E16D079403F920D79B0FF8644BD29234929F45781450E3556511CA";
        private const string LibCryptoSha256 = "74B9502C4528F219F2E2BE3D45465B4550F87023153AC5CDE0DE44CC6FE151C1";
        private const string LibSslSha256 = "7242D22FA815D513860E323516975D811CDA9FE124339ECD5A80A2678330C913";

        /// <summary>
        /// Pairs a path relative to the plugin directory with the SHA-256 digest that file must
        /// have.
        /// </summary>
        private sealed class BundleEntry
        {
            public BundleEntry(string r, string h) { RelativePath = r; Sha256 = h; }
            public string RelativePath { get; private set; }
            public string Sha256 { get; private set; }
        }

        /// <summary>
        /// Native call outcome: code 0 counts as success, and Message is never null because a null
        /// message becomes an empty string.
        /// </summary>
        private sealed class LicenseResult
        {
            public LicenseResult(int c, string m) { Code = c; Message = m ?? ""; }
            public int Code { get; private set; }
            public string Message { get; private set; }
            public bool IsOk { get { return Code == 0; } }
        }

        /// <summary>
        /// Serialises LoadNativeLibraries so that concurrent callers cannot both run the load
        /// sequence and set nativeLoaded.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Checked for presence only; the three Native entries are additionally hashed through
        /// HashedFiles.
        /// </summary>
        private static readonly string[] RequiredFiles = new string[]
        {
            "AutocadPlugin.dll",
            "PicketPlugin.dll",
            "RoadHost.dll",
            @"Native\LicenseCore.dll",
            @"Native\libcrypto-4-x64.dll",
            @"Native\libssl-4-x64.dll"
        };

        private static readonly BundleEntry[] HashedFiles = new BundleEntry[]
        {
            new BundleEntry(@"Native\LicenseCore.dll", LicenseCoreSha256),
            new BundleEntry(@"Native\libcrypto-4-x64.dll", LibCryptoSha256),
            new BundleEntry(@"Native\libssl-4-x64.dll", LibSslSha256)
        };

        /// <summary>
        /// Set only after all three loads succeed, so a failed attempt leaves it false and the next
        /// ValidateLicense repeats the whole load.
        /// </summary>
        private static bool nativeLoaded;

        /// <summary>
        /// The order matters: files are hashed before anything is loaded, and the native libraries
        /// are loaded before any LN_ call. The final line returns true on success, otherwise
        /// Block's false.
        /// </summary>
        public static bool ValidateLicense()
        {
            string reason;
            if (!CheckBundleFiles(out reason)) return Block(reason);
            if (!LoadNativeLibraries(out reason)) return Block(reason);

            LicenseResult local = ValidateLocalLicense();
            if (!local.IsOk)
                return Block("License is not active: " + local.Message);

            LicenseResult module = CheckModule("picket");
            if (!module.IsOk)
                return Block("Picket module is not allowed by license: " + module.Message);

            return CheckSharedLicense(out reason) || Block(reason);
        }

        /// <summary>
        /// Presence is checked for every file before any hashing, so File.OpenRead in ComputeSha256
        /// never meets an absent file. For example, a missing libssl gives the reason "Required
        /// bundle file is missing: Native\libssl-4-x64.dll" and no digest is computed.
        /// </summary>
        private static bool CheckBundleFiles(out string reason)
        {
            string dir = GetPluginDirectory();
            if (string.IsNullOrEmpty(dir))
            {
                reason = "Could not determine plugin directory.";
                return false;
            }

            foreach (string rel in RequiredFiles)
            {
                if (!File.Exists(Path.Combine(dir, rel)))
                {
                    reason = "Required bundle file is missing: " + rel;
                    return false;
                }
            }

            foreach (BundleEntry file in HashedFiles)
            {
                // Exceptions from reading the file are not caught here or in ValidateLicense, so
                // they reach the caller.
                string actual = ComputeSha256(Path.Combine(dir, file.RelativePath));
                if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    reason = file.RelativePath + " is modified or corrupted.";
                    return false;
                }
            }

            reason = "OK";
            return true;
        }

        /// <summary>
        /// Loads libcrypto, then libssl, then LicenseCore. The first load that fails stops the rest
        /// and puts its file name in the reason. Once everything has succeeded, later calls return
        /// at once.
        /// </summary>
        private static bool LoadNativeLibraries(out string reason)
        {
            lock (SyncRoot)
            {
                if (nativeLoaded) { reason = "OK"; return true; }

                string dir = GetPluginDirectory();
                if (string.IsNullOrEmpty(dir))
                {
                    reason = "Could not determine plugin directory.";
                    return false;
                }

                string native = Path.Combine(dir, "Native");
                if (!Directory.Exists(native))
                {
                    reason = "Native directory is missing.";
                    return false;
                }

                // Adds the Native folder to the process's DLL search path, so libraries these DLLs
                // import by name can be found there.
                SetDllDirectory(native);
                if (!TryLoadNative(Path.Combine(native, "libcrypto-4-x64.dll"), out reason)) return false;
                if (!TryLoadNative(Path.Combine(native, "libssl-4-x64.dll"), out reason)) return false;
                if (!TryLoadNative(Path.Combine(native, "LicenseCore.dll"), out reason)) return false;

                nativeLoaded = true;
                reason = "OK";
                return true;
            }
        }

        /// <summary>
        /// Every caller treats a null or empty result as "Could not determine plugin directory" or
        /// as a missing type.
        /// </summary>
        private static string GetPluginDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Strips the dashes BitConverter inserts, giving 64 uppercase hex characters in the same
        /// form as the digest constants.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        /// <summary>
        /// Always returns false, so callers can write return Block(reason). The message appears
        /// only when a document is active, and any exception while writing it is swallowed so
        /// reporting never changes the outcome.
        /// </summary>
        private static bool Block(string reason)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n[PK] Command blocked: " + reason);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Calls three static bool methods in order, and the first false takes its text from the
        /// manager's Message property. Any exception, including MissingMethodException from
        /// InvokeBoolMethod, becomes the reason instead of escaping.
        /// </summary>
        private static bool CheckSharedLicense(out string reason)
        {
            try
            {
                Type type = FindLicenseManagerType();
                if (type == null)
                {
                    reason = "AutocadPlugin license manager is not available.";
                    return false;
                }

                if (!InvokeBoolMethod(type, "EnsureAllowed"))
                {
                    reason = GetLicenseMessage(type);
                    return false;
                }

                if (!InvokeBoolMethod(type, "VerifyCommandAccess", "picket_axis"))
                {
                    reason = GetLicenseMessage(type);
                    return false;
                }

                if (!InvokeBoolMethod(type, "EnsureSessionAllowed"))
                {
                    reason = GetLicenseMessage(type);
                    return false;
                }

                reason = "OK";
                return true;
            }
            catch (Exception ex)
            {
                reason = "Shared license/session check failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Looks in the assemblies already loaded first, so an AutocadPlugin loaded by the host is
        /// used. Only if none of them has the type is AutocadPlugin.dll loaded from the plugin
        /// directory. GetType with throwOnError false yields null when the type is absent.
        /// </summary>
        private static Type FindLicenseManagerType()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = asm.GetType("AutocadPlugin.Services.Licensing.LicenseManager", false);
                if (type != null)
                    return type;
            }

            string dir = GetPluginDirectory();
            if (string.IsNullOrEmpty(dir))
                return null;

            string member = Path.Combine(dir, "AutocadPlugin.dll");
            if (!File.Exists(member))
                return null;

            return Assembly.LoadFrom(member).GetType("AutocadPlugin.Services.Licensing.LicenseManager", false);
        }

        /// <summary>
        /// Builds the parameter list from the runtime argument types, so ("picket_axis") looks for
        /// a public static method taking exactly one string, and a null argument is matched as
        /// object. A null or non-bool result counts as false.
        /// </summary>
        private static bool InvokeBoolMethod(Type type, string name, params object[] args)
        {
            Type[] types = new Type[args.Length];
            for (int i = 0; i < args.Length; i++)
                types[i] = args[i] == null ? typeof(object) : args[i].GetType();

            MethodInfo method = type.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.Static,
                null,
                types,
                null);

            if (method == null)
                throw new MissingMethodException(type.FullName, name);

            object result = method.Invoke(null, args);
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Falls back to the generic text when the static Message property is absent, not a string,
        /// blank or throws.
        /// </summary>
        private static string GetLicenseMessage(Type type)
        {
            try
            {
                PropertyInfo prop = type.GetProperty("Message", BindingFlags.Public | BindingFlags.Static);
                string msg = prop == null
                    ? null
                    : prop.GetValue(null, null) as string;
                return string.IsNullOrWhiteSpace(msg) ? "License/session check failed." : msg;
            }
            catch
            {
                return "License/session check failed.";
            }
        }

        /// <summary>
        /// LoadLibrary returns a zero handle on failure; only the file name goes into the message.
        /// </summary>
        private static bool TryLoadNative(string dllPath, out string msg)
        {
            if (LoadLibrary(dllPath) != IntPtr.Zero)
            {
                msg = "OK";
                return true;
            }

            msg = "Failed to load native library: " + Path.GetFileName(dllPath);
            return false;
        }

        /// <summary>
        /// The 1024-character buffer and its capacity are passed so the native side can write its
        /// message there; the code is taken as-is, and 0 is read as a valid license.
        /// </summary>
        private static LicenseResult ValidateLocalLicense()
        {
            StringBuilder sb = new StringBuilder(1024);
            int code = LN_ValidateLocalLicense(sb, sb.Capacity);
            return new LicenseResult(code, sb.ToString());
        }

        /// <summary>
        /// The feature name is marshalled as an ANSI string; the buffer handling is the same as in
        /// ValidateLocalLicense.
        /// </summary>
        private static LicenseResult CheckModule(string feature)
        {
            StringBuilder sb = new StringBuilder(1024);
            int code = LN_CheckModuleAllowed(feature, sb, sb.Capacity);
            return new LicenseResult(code, sb.ToString());
        }

        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Cdecl calls with ANSI marshalling, where each StringBuilder goes out as a writable
        /// character buffer and the int gives its size.
        /// </summary>
        [DllImport(LicenseCoreDll, EntryPoint = "LN_ValidateLocalLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LN_ValidateLocalLicense(StringBuilder errBuf, int errBufLen);

        [DllImport(LicenseCoreDll, EntryPoint = "LN_CheckModuleAllowed", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LN_CheckModuleAllowed(string feature, StringBuilder errBuf, int errBufLen);
    }
}
