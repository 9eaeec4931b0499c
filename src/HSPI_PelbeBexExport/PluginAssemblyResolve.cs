/*
 * Lets the runtime find dependency assemblies in the plugin's folders when normal loading fails.
 * Hook attaches OnResolve to the current AppDomain at most once, and it has to run before the
 * first dependency load that needs it. OnResolve turns the requested name into a DLL file name and
 * tries three locations under the host's base directory in a fixed order, returning the first
 * assembly that loads. When none loads, it returns null and the failure goes back to the runtime.
 */
using System;
using System.IO;
using System.Reflection;

namespace HSPI_PelbeBexExport
{
    /// <summary>
    /// Resolves dependency assemblies (e.g. Newtonsoft.Json, PluginSdk) from disk on demand,
    /// looking under bin\PelbeBexExport, bin\homeseer and the host's base directory.
    /// </summary>
    internal static class PluginAssemblyResolve
    {
        /// <summary>
        /// Stops the handler from being attached twice when Hook is called again.
        /// </summary>
        private static bool _hooked;

        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
            try { PluginLog.Info("AssemblyResolve hooked (Mono/Linux dependency probe)"); } catch { }
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name is kept, so the version, culture and key in the request are
                // ignored when choosing the file.
                string shortName = new AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(shortName))
                    return null;

                // Satellite/culture resource assemblies are optional; don't warn on every miss.
                if (shortName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null;

                string want = shortName + ".dll";
                string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
                // Probe order matters: the plugin's own folder first, then the homeseer folder,
                // then the base directory itself.
                string[] probe =
                {
                    Path.Combine(baseDir, "bin", "PelbeBexExport", want),
                    Path.Combine(baseDir, "bin", "homeseer", want),
                    Path.Combine(baseDir, want),
                };
                foreach (string path in probe)
                {
                    if (!File.Exists(path))
                        continue;
                    try
                    {
                        PluginLog.Info("AssemblyResolve loading " + shortName + " from " + path);
                        // A load error on one path is logged and the next path is tried.
                        return Assembly.LoadFrom(path);
                    }
                    catch (Exception ex)
                    {
                        PluginLog.Warn("AssemblyResolve LoadFrom failed for " + path + ": " + ex.Message);
                    }
                }
                PluginLog.Warn("AssemblyResolve MISSING " + shortName
                    + " (looked in bin/PelbeBexExport, bin/homeseer, HS root)");
            }
            catch (Exception ex)
            {
                try { PluginLog.Warn("AssemblyResolve error: " + ex.Message); } catch { }
            }
            // Null tells the runtime that this handler could not supply the assembly.
            return null;
        }
    }
}
