/*
 * Wraps a native license library. Its static constructor first verifies the bundle, then points
 * the DLL search path at a Native folder beside the assembly and preloads the crypto, SSL and
 * license DLLs, all before any DllImport call here binds. Each public method gives the native
 * function a 1024-character buffer and returns its code and text. GetFingerprint throws on a
 * nonzero code, while the check methods return a NativeResult whose IsOk means code zero.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace AutocadPlugin.Support
{
    internal static class NativeLicenseCore
    {
        private const string DllName = "LicenseCore.dll";

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string pathName);

        [DllImport("LicenseCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LN_GetDeviceFingerprint(StringBuilder output, int outputSize);

        [DllImport("LicenseCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LN_ValidateLocalLicense(StringBuilder output, int outputSize);

        [DllImport("LicenseCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LN_CheckFeatureAllowed(string featureName, StringBuilder output, int outputSize);

        [DllImport("LicenseCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LN_CheckModuleAllowed(string moduleName, StringBuilder output, int outputSize);

        /// <summary>
        /// Runs once, before the first use of the class. If the bundle check throws, later uses of
        /// the type raise TypeInitializationException for the rest of the process.
        /// </summary>
        static NativeLicenseCore()
        {
            string friendlyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // When the assembly location is empty, the integrity check and the preloading are both
            // skipped.
            if (!string.IsNullOrEmpty(friendlyDir))
            {
                string integrityReason;
                if (!BundleIntegrity.VerifyBundle(out integrityReason))
                    throw new InvalidOperationException("Native integrity check failed: " + integrityReason);

                string nativeDir = Path.Combine(friendlyDir, "Native");

                // Изолируем загрузчик Windows только для AutoCAD-процесса: рабочая
                // папка и переменные окружения процесса не изменяются.
                if (Directory.Exists(nativeDir))
                    SetDllDirectory(nativeDir);

                // Грузим crypto/ssl заранее, потом LicenseCore.dll.
                string cryptoDll = Path.Combine(nativeDir, "libcrypto-4-x64.dll");
                string sslDll = Path.Combine(nativeDir, "libssl-4-x64.dll");
                string licenseDll = Path.Combine(nativeDir, "LicenseCore.dll");

                // A missing file is skipped, which leaves that DLL to the normal search order when
                // it is first needed.
                if (File.Exists(cryptoDll)) LoadLibrary(cryptoDll);
                if (File.Exists(sslDll)) LoadLibrary(sslDll);
                if (File.Exists(licenseDll)) LoadLibrary(licenseDll);
            }
        }

        public static string GetFingerprint()
        {
            // The capacity, 1024, is passed as the output size; on failure the buffer holds the
            // native error text used in the exception.
            var sb = new StringBuilder(1024);
            int rc = LN_GetDeviceFingerprint(sb, sb.Capacity);

            if (rc != 0)
                throw new InvalidOperationException("Device fingerprint error: " + sb);

            return sb.ToString();
        }

        public static NativeResult ValidateLicense()
        {
            var sb = new StringBuilder(1024);
            int rc = LN_ValidateLocalLicense(sb, sb.Capacity);
            return new NativeResult(rc, sb.ToString());
        }

        public static NativeResult CheckFeature(string featureName)
        {
            var sb = new StringBuilder(1024);
            int rc = LN_CheckFeatureAllowed(featureName, sb, sb.Capacity);
            return new NativeResult(rc, sb.ToString());
        }

        public static NativeResult CheckModule(string moduleName)
        {
            var sb = new StringBuilder(1024);
            int rc = LN_CheckModuleAllowed(moduleName, sb, sb.Capacity);
            return new NativeResult(rc, sb.ToString());
        }
    }

    /// <summary>
    /// Holds a native return code with its text; a null message is stored as empty, so Message is
    /// never null.
    /// </summary>
    internal sealed class NativeResult
    {
        public NativeResult(int code, string message)
        {
            Code = code;
            Message = message ?? "";
        }

        public int Code { get; private set; }
        public string Message { get; private set; }
        public bool IsOk { get { return Code == 0; } }
    }
}
