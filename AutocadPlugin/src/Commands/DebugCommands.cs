/*
 * Registers a diagnostic AutoCAD command that, once the license gate passes, prints where the
 * plugin assembly was loaded from, which folder block drawings are read from, whether the block
 * file for code 2.1 exists there, and which DWG files the folder holds. Any exception inside the
 * diagnostic steps is caught and printed with its message and full text rather than thrown into
 * AutoCAD. The class also holds private helpers for locating loaded assemblies and native modules
 * and for writing lines under a separate diagnostic prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Services;
using System.Text;
using System.Runtime.InteropServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Reflection;
using AutocadPlugin.Services.Licensing;
namespace AutocadPlugin.Commands
{
    public class DebugCommands
    {

        /// <summary>
        /// GetModuleHandle only finds a module already mapped into the process and does not load
        /// it, so a zero handle means "not loaded".
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

        /// <summary>
        /// Native export taking a caller-allocated buffer and its size, with ANSI marshalling and
        /// the cdecl calling convention.
        /// </summary>
        [DllImport("LicenseCore.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LN_ValidateLocalLicense(StringBuilder outMessage, int outMessageSize);

  



        [CommandMethod("RS_DEBUG_BLOCKS")]
        public void DebugBlocks()
        {
            // When the "autocad" feature is not granted the command stops here without printing
            // any diagnostics.
            if (!LicenseGate.Require("autocad"))
                return;

            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // Диагностика: путь загруженной сборки и папка блоков.
                var assemblyPath = typeof(BlockService).Assembly.Location;
                var blocksDir = BlockService.GetBlocksDirectory();

                ed.WriteMessage($"\n[RS_DEBUG] DLL: {assemblyPath}");
                ed.WriteMessage($"\n[RS_DEBUG] BlocksDir: {blocksDir}");

                // Явная проверка, что тестовый файл блока существует.
                const string blockCodeToTest = "2.1";
                // For example, a blocks folder D yields D plus "2.1.dwg" as the exact file the
                // block service is expected to open.
                var path = Path.Combine(blocksDir, blockCodeToTest + ".dwg");
                ed.WriteMessage($"\n[RS_DEBUG] Test file: {path}");
                ed.WriteMessage($"\n[RS_DEBUG] File.Exists: {File.Exists(path)}");

                // Выводим первые 30 файлов, чтобы сразу понять маску/имя.
                if (!Directory.Exists(blocksDir))
                {
                    ed.WriteMessage("\n[RS_DEBUG] Directory.Exists(BlocksDir) = FALSE");
                    return;
                }

                // Names are sorted case-insensitively and cut to the first 30, so the printed
                // count is the smaller of the file count and 30.
                var all = Directory.GetFiles(blocksDir, "*.dwg")
                    .Select(Path.GetFileName)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .Take(30)
                    .ToList();

                ed.WriteMessage($"\n[RS_DEBUG] First DWG files ({all.Count}):");
                foreach (var f in all) ed.WriteMessage($"\n  - {f}");

                // The wider mask "2.1*.dwg*" also catches names with a suffix after the code or
                // extra characters after the extension, which shows near misses when the exact
                // file is absent.
                var matches = Directory.GetFiles(blocksDir, $"{blockCodeToTest}*.dwg*")
                    .Select(Path.GetFileName)
                    .ToList();

                ed.WriteMessage($"\n[RS_DEBUG] Matches '{blockCodeToTest}*.dwg*' ({matches.Count}):");
                foreach (var f in matches) ed.WriteMessage($"\n  - {f}");
            }
            catch (System.Exception ex)
            {
                // The short message comes first, then the full exception text with its stack
                // trace.
                ed.WriteMessage($"\n[RS_DEBUG] ERROR: {ex.Message}");
                ed.WriteMessage($"\n[RS_DEBUG] {ex}");
            }
        }

        /// <summary>
        /// Compares each loaded assembly's simple name case-insensitively and returns the Location
        /// of the first match, or "&lt;not loaded&gt;" when none matches.
        /// </summary>
        private static string FindLoadedAssembly(string simpleName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (string.Equals(asm.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                        return asm.Location;
                }
                catch
                {
                    // Динамические сборки могут не иметь Location; для диагностики это не ошибка.
                }
            }

            return "<not loaded>";
        }

        /// <summary>
        /// Gives a diagnostic value that always has text: null becomes an empty string and an
        /// exception becomes "&lt;error: message&gt;".
        /// </summary>
        private static string Safe(Func<string> value)
        {
            try
            {
                return value() ?? "";
            }
            catch (System.Exception ex)
            {
                return "<error: " + ex.Message + ">";
            }
        }

        /// <summary>
        /// Every line goes on a new command-line row under the RS_LICENSE_DIAG prefix.
        /// </summary>
        private static void Write(Editor ed, string message)
        {
            ed.WriteMessage("\n[RS_LICENSE_DIAG] " + message);
        }

        private static string GetLoadedModulePath(string moduleName)
        {
            var handle = GetModuleHandle(moduleName);
            if (handle == IntPtr.Zero)
                return "<not loaded>";

            // The buffer holds 1024 characters, and its capacity is passed as the size limit to
            // GetModuleFileName.
            var buffer = new StringBuilder(1024);
            int length = GetModuleFileName(handle, buffer, buffer.Capacity);

            // GetModuleFileName returns the number of characters copied and zero on failure, which
            // is mapped to a marker string.
            return length > 0 ? buffer.ToString() : "<GetModuleFileName failed>";
        }
    }
}
