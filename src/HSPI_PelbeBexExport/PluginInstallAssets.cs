/*
 * Copies the plugin's embedded support DLLs, web pages, scripts, styles and images out of its own
 * assembly into bin, html and images folders under the application base directory. It then hands
 * the base directory and plugin id to PelbeBexWebRoutes.EnsurePluginWebRoutes. EnsureInstalled
 * builds the folders with TryCreateDirectory and calls EnsureResource once per destination.
 * EnsureResource rewrites a file only when its bytes differ from the embedded copy, so repeated
 * calls leave matching files alone. Every failure is caught and sent to PluginLog as a warning, so
 * no exception leaves EnsureInstalled.
 */
using System;
using System.IO;

namespace HSPI_PelbeBexExport
{
    /// <summary>
    /// Writes PluginSdk, HSCF, Newtonsoft.Json, and plugin HTML/icons from embedded resources
    /// so Install works on HomeSeer after a fresh zip (Browse Plugins).
    /// </summary>
    internal static class PluginInstallAssets
    {
        /// <summary>
        /// Folder name used under bin, html and images, and also in the icon file names written
        /// below.
        /// </summary>
        private const string PluginId = "PelbeBexExport";
        /// <summary>
        /// Prefix of every manifest resource name read here; a name with no matching resource is
        /// skipped without a log line.
        /// </summary>
        private const string ResPrefix = "PelbeBexExport.";

        /// <summary>Idempotent. Safe from <c>Main</c> before HS IPC or assembly resolution.</summary>
        public static void EnsureInstalled()
        {
            // Each EnsureResource call catches its own errors, so one missing or locked file does
            // not stop the rest; this outer catch covers path building and the route call.
            try
            {
                // Falls back to "." if the base directory is null; every path below is built from
                // this root.
                string root = AppDomain.CurrentDomain.BaseDirectory ?? ".";
                string binDir = Path.Combine(root, "bin", PluginId);
                string htmlDir = Path.Combine(root, "html", PluginId);
                string imgDir = Path.Combine(root, "images", PluginId);
                TryCreateDirectory(binDir);
                TryCreateDirectory(htmlDir);
                TryCreateDirectory(imgDir);

                // The support DLLs go to bin/PelbeBexExport, the same folder LogEnvironment checks
                // when it reports which dependencies exist.
                EnsureResource(ResPrefix + "PluginSdk.dll", Path.Combine(binDir, "PluginSdk.dll"));
                EnsureResource(ResPrefix + "HSCF.dll", Path.Combine(binDir, "HSCF.dll"));
                EnsureResource(ResPrefix + "Newtonsoft.Json.dll", Path.Combine(binDir, "Newtonsoft.Json.dll"));
                EnsureResource(ResPrefix + "pelbebex-export.html", Path.Combine(htmlDir, "pelbebex-export.html"));
                EnsureResource(ResPrefix + "index.html", Path.Combine(htmlDir, "index.html"));
                EnsureResource(ResPrefix + "room-conversion.html", Path.Combine(htmlDir, "room-conversion.html"));
                EnsureResource(ResPrefix + "export-options.html", Path.Combine(htmlDir, "export-options.html"));
                EnsureResource(ResPrefix + "help.html", Path.Combine(htmlDir, "help.html"));
                EnsureResource(ResPrefix + "cz-common.css", Path.Combine(htmlDir, "cz-common.css"));
                EnsureResource(ResPrefix + "cz-help-version.js", Path.Combine(htmlDir, "cz-help-version.js"));
                EnsureResource(ResPrefix + "cz-pelbebex-nav.js", Path.Combine(htmlDir, "cz-pelbebex-nav.js"));
                EnsureResource(ResPrefix + "export-pages.css", Path.Combine(htmlDir, "export-pages.css"));
                EnsureResource(ResPrefix + "pelbebex-icon.png", Path.Combine(htmlDir, "pelbebex-icon.png"));
                EnsureResource(ResPrefix + "pelbebex-logo.png", Path.Combine(htmlDir, "pelbebex-logo.png"));
                // The same icon resource is copied to five destinations under two file names,
                // spread over images, html and html/images.
                EnsureResource(ResPrefix + "pelbebex-icon.png", Path.Combine(imgDir, "PelbeBexExport.png"));
                EnsureResource(ResPrefix + "pelbebex-icon.png", Path.Combine(imgDir, "pelbebex-icon.png"));
                EnsureResource(ResPrefix + "pelbebex-icon.png", Path.Combine(htmlDir, "PelbeBexExport.png"));

                string nestImg = Path.Combine(root, "html", "images", PluginId);
                TryCreateDirectory(nestImg);
                EnsureResource(ResPrefix + "pelbebex-icon.png", Path.Combine(nestImg, "PelbeBexExport.png"));
                EnsureResource(ResPrefix + "pelbebex-icon.png", Path.Combine(nestImg, "pelbebex-icon.png"));
                // Runs only after the files are in place; its result is not checked, and anything
                // it throws is caught below.
                PelbeBex.HS4Shared.PelbeBexWebRoutes.EnsurePluginWebRoutes(root, PluginId);
            }
            catch (Exception ex)
            {
                // The log call is wrapped too, so a failing logger cannot turn this into a thrown
                // exception.
                try { PluginLog.Warn("PluginInstallAssets.EnsureInstalled: " + ex.Message); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Creates a folder if it is absent; a failure is logged and swallowed, and the
        /// EnsureResource calls for that folder then fail and log on their own.
        /// </summary>
        private static void TryCreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                try { PluginLog.Warn("CreateDirectory failed " + path + ": " + ex.Message); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Copies one embedded resource to destPath: the resource is read fully into memory,
        /// compared with any file already there, and written only when that file is missing or
        /// different.
        /// </summary>
        private static void EnsureResource(string resourceName, string destPath)
        {
            try
            {
                using (Stream stream = typeof(PluginInstallAssets).Assembly.GetManifestResourceStream(resourceName))
                {
                    // No such resource in the assembly: nothing is written and any existing file
                    // stays as it is.
                    if (stream == null)
                    {
                        return;
                    }

                    // The parent folder is created again here, so this method still works when
                    // TryCreateDirectory failed for that folder.
                    string dir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    byte[] newBytes;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        newBytes = ms.ToArray();
                    }

                    // The size check runs first and && stops there, so a file of a different
                    // length is never read; for example, 4096 bytes on disk against 4100 embedded
                    // goes straight to the rewrite.
                    if (File.Exists(destPath) &&
                        new FileInfo(destPath).Length == newBytes.Length &&
                        BytesEqual(File.ReadAllBytes(destPath), newBytes))
                    {
                        return;
                    }

                    // The content goes to a .tmp file first, so the destination is only replaced
                    // after the full content is on disk; an old .tmp left behind is simply
                    // overwritten.
                    string tmp = destPath + ".tmp";
                    File.WriteAllBytes(tmp, newBytes);
                    // File.Move does not overwrite an existing target, so the old file is deleted
                    // first.
                    if (File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }
                    File.Move(tmp, destPath);
                    try { PluginLog.Info("Installed asset " + destPath); } catch { /* ignore */ }
                }
            }
            catch (Exception ex)
            {
                try { PluginLog.Warn("EnsureResource " + resourceName + ": " + ex.Message); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Compares byte by byte after a length check; a null on either side counts as unequal.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
