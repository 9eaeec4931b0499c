/*
 * Process entry point. A static constructor first installs the embedded assets and calls
 * PluginAssemblyResolve.Hook. Main then repeats both steps, sets up unhandled-exception logging
 * and logs the environment. Finally it creates the HSPI instance and calls its Connect with the
 * command-line arguments.
 */
using System;

namespace HSPI_PelbeBexExport
{
    internal static class Program
    {
        /// <summary>Runs before <see cref="Main"/> so <c>bin/</c> and <c>html/PelbeBexExport/</c> exist for Browse Plugins Install.</summary>
        static Program()
        {
            try
            {
                PluginInstallAssets.EnsureInstalled();
            }
            catch
            {
                // ignore — Main will retry
            }

            try
            {
                PluginAssemblyResolve.Hook();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Holds the plugin instance for the life of the process.
        /// </summary>
        private static HSPI _plugin;

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // EnsureInstalled compares before writing, so this second call rewrites nothing
                // the static constructor already put in place.
                PluginInstallAssets.EnsureInstalled();
            }
            catch
            {
                // ignore
            }
            PluginAssemblyResolve.Hook();
            PluginLog.HookUnhandledExceptions();

            PluginLog.Step("Main entered");
            PluginLog.LogEnvironment("Main");

            try
            {
                PluginLog.Info("Args: " + (args == null ? "(null)" : string.Join(" ", args)));

                PluginLog.Step("Constructing HSPI");
                _plugin = new HSPI();

                PluginLog.Step("HSPI constructed; calling Connect");
                _plugin.Connect(args);

                PluginLog.Step("Connect returned (plugin should be running or exiting)");
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown with throw;, so the original exception
                // and stack trace still end the process.
                PluginLog.Exception("Main fatal", ex);
                throw;
            }
        }
    }
}
