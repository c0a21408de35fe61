/*
 * Loads the two plugin assemblies from the executing assembly's directory, skipping any whose
 * simple name is already loaded in the current AppDomain. The order is fixed, and a missing
 * directory or file throws. So if the first plugin fails to load, the second is never tried.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bootstrap
{
    internal static class PluginLoader
    {
        public static void LoadPlugins()
        {
            LoadPluginAssembly("AutocadPlugin.dll", "AutocadPlugin");
            LoadPluginAssembly("PicketPlugin.dll", "PicketPlugin");
        }

        /// <summary>
        /// fileName locates the DLL on disk, while assemblyName is compared case-insensitively with
        /// the simple names of loaded assemblies. Only the name is compared, not the path or
        /// version.
        /// </summary>
        private static void LoadPluginAssembly(string fileName, string assemblyName)
        {
            var isLoaded = AppDomain.CurrentDomain.GetAssemblies()
                .Any(assembly => string.Equals(
                    assembly.GetName().Name,
                    assemblyName,
                    StringComparison.OrdinalIgnoreCase));
            if (isLoaded)
                return;

            var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(pluginDirectory))
                throw new InvalidOperationException("Could not determine SolreDor bundle directory.");

            var assemblyPath = Path.Combine(pluginDirectory, fileName);
            if (!File.Exists(assemblyPath))
                throw new FileNotFoundException("SolreDor dependency is missing.", assemblyPath);

            // LoadFrom loads the file into the load-from context. The returned Assembly is not
            // kept.
            Assembly.LoadFrom(assemblyPath);
        }
    }
}
