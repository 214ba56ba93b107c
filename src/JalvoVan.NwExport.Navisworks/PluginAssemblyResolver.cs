/*
 * Lets the runtime find this plugin's dependent assemblies in the folder that holds this assembly.
 * Install hooks AppDomain.AssemblyResolve once, and each failed lookup is retried as the simple
 * name plus .dll in that folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Resolves missing assemblies from the plugin folder.
    /// </summary>
    internal static class PluginAssemblyResolver
    {
        private static readonly string PluginDir =
            Path.GetDirectoryName(typeof(PluginAssemblyResolver).Assembly.Location);

        private static bool _installed;

        public static void Install()
        {
            if (_installed)
                return;
            _installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            // Satellite resource lookups return null so the runtime falls back to neutral
            // resources instead of probing the plugin folder.
            if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                return null;
            string path = Path.Combine(PluginDir, name + ".dll");
            // Only the simple name is matched, so whatever version sits in the folder is loaded.
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
