using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PelbeBex.HS4Shared
{
    /// <summary>
    /// Canonical web URLs for the unified <c>pelbebex</c> origin:
    /// <c>/pelbebex/floor/</c>, <c>/pelbebex/kiosks/</c>, <c>/pelbebex/events/</c>,
    /// <c>/pelbebex/export/</c> and <c>/pelbebex/keys/</c>.
    ///
    /// Physical plugin assets stay under <c>html/&lt;PluginId&gt;/</c>. Short slugs are implemented
    /// as tiny redirect files under <c>html/pelbebex/</c>. Legacy entry pages redirect
    /// to the plugin's home page.
    /// </summary>
    public static class PelbeBexWebRoutes
    {
        /// <summary>Known per-plugin dashboards (short URL slug → assets under html/PluginId).</summary>
        public sealed class Route
        {
            public string PluginId { get; set; }
            public string ShortSlug { get; set; }
            public string DisplayName { get; set; }
            public string HomePage { get; set; }
            /// <summary>Browser URL before the rebrand.</summary>
            public string LegacyHomePath { get; set; }
        }

        public static readonly Route[] All = new[]
        {
            new Route
            {
                PluginId = "PelbeBexFloorPlanner",
                ShortSlug = "floor",
                DisplayName = "Floor Planner",
                HomePage = "index.html",
                LegacyHomePath = "/PelbeBexFloorPlanner/manage.html"
            },
            new Route
            {
                PluginId = "PelbeBexKiosk",
                ShortSlug = "kiosks",
                DisplayName = "Kiosks Designer",
                HomePage = "index.html",
                LegacyHomePath = "/PelbeBexKiosk/manage.html"
            },
            new Route
            {
                PluginId = "PelbeBexEventDesigner",
                ShortSlug = "events",
                DisplayName = "Event Designer",
                HomePage = "index.html",
                LegacyHomePath = "/PelbeBexEventDesigner/events.html"
            },
            new Route
            {
                PluginId = "PelbeBexExport",
                ShortSlug = "export",
                DisplayName = "Export",
                HomePage = "index.html",
                LegacyHomePath = "/PelbeBexExport/pelbebex-export.html"
            },
            new Route
            {
                PluginId = "PelbeBexKeyGenerator",
                ShortSlug = "keys",
                DisplayName = "Key Generator",
                HomePage = "index.html",
                LegacyHomePath = "/PelbeBexKeyGenerator/manage.html"
            }
        };
        public static Route FindByPluginId(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId))
                return null;
            foreach (var r in All)
            {
                if (string.Equals(r.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }

        public static Route FindBySlug(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return null;
            foreach (var r in All)
            {
                if (string.Equals(r.ShortSlug, slug, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }

        public static string CanonicalBase(string shortSlug)
        {
            // Slashes are trimmed so that "floor", "/floor/" and null give "/pelbebex/floor/" and
            // "/pelbebex//" respectively, never a doubled slash from the slug.
            return "/pelbebex/" + (shortSlug ?? "").Trim('/') + "/";
        }

        public static string CanonicalHomeUrl(Route route)
        {
            if (route == null)
                return "/";
            // The slug's ".html" redirect file that EnsureCanonicalRoute writes; no page is kept
            // inside a slug folder.
            return CanonicalBase(route.ShortSlug).TrimEnd('/') + ".html";
        }

        /// <summary>
        /// Writes the short-slug redirect files under <c>html/pelbebex/</c> for the given route.
        /// </summary>
        public static void EnsureCanonicalRoute(string hsRoot, Route route)
        {
            if (route == null || string.IsNullOrWhiteSpace(hsRoot))
                return;
            try
            {
                var pelbebexDir = Path.Combine(hsRoot, "html", "pelbebex");
                if (!Directory.Exists(pelbebexDir))
                    Directory.CreateDirectory(pelbebexDir);

                var pluginDir = Path.Combine(hsRoot, "html", route.PluginId);
                // Without the plugin's own html folder nothing is written, so uninstalled plugins
                // get no slug redirect.
                if (!Directory.Exists(pluginDir))
                    return;

                var target = "/" + route.PluginId + "/" + route.HomePage;
                // When the home page is missing, the first legacy entry file that exists becomes
                // the redirect target instead.
                if (!File.Exists(Path.Combine(pluginDir, route.HomePage)))
                {
                    foreach (var alt in LegacyEntryNames(route))
                    {
                        if (File.Exists(Path.Combine(pluginDir, alt)))
                        {
                            target = "/" + route.PluginId + "/" + alt;
                            break;
                        }
                    }
                }

                // route redirect stubs only (no SDK asset duplicates/symlinks).
                var linkPath = Path.Combine(pelbebexDir, route.ShortSlug);
                // A directory at the slug path (left by an earlier install) would block the
                // extensionless redirect file, so it is deleted before the files are written.
                if (Directory.Exists(linkPath))
                {
                    try { Directory.Delete(linkPath, true); } catch { /* ignore */ }
                }

                // Writes both the extensionless slug file and a ".html" copy, so either URL form
                // redirects.
                WriteRedirectHtml(linkPath, target, route.DisplayName);
                WriteRedirectHtml(linkPath + ".html", target, route.DisplayName);
                TryEnsureSymlink(linkPath, pluginDir);
            }
            catch
            {
                // Non-fatal.
            }
        }
        /// <summary>Write a lightweight redirect at a pre-rebrand URL path.</summary>
        public static void WriteLegacyRedirect(string hsRoot, Route route, string legacyFileName, string canonicalUrl)
        {
            if (route == null || string.IsNullOrWhiteSpace(hsRoot) || string.IsNullOrWhiteSpace(legacyFileName))
                return;
            try
            {
                var pluginDir = Path.Combine(hsRoot, "html", route.PluginId);
                if (!Directory.Exists(pluginDir))
                    return;
                var legacyPath = Path.Combine(pluginDir, legacyFileName);
                // Leave the file alone when it already is our redirect stub.
                if (File.Exists(legacyPath))
                {
                    var head = File.ReadAllText(legacyPath, Encoding.UTF8);
                    // Matches the "pelbebex-canonical-redirect" meta tag written by
                    // WriteRedirectHtml, so a stub already in place is kept and a real page is
                    // overwritten.
                    if (head.IndexOf("canonical-redirect", StringComparison.OrdinalIgnoreCase) >= 0)
                        return;
                }
                WriteRedirectHtml(legacyPath, canonicalUrl, route.DisplayName + " (redirect)");
            }
            catch
            {
            }
        }

        private static void WriteRedirectHtml(string path, string targetUrl, string title)
        {
            // Meta refresh covers browsers without script and location.replace keeps the stub out
            // of history; the visible link covers both failing. The target is escaped separately
            // for the HTML attribute and the JS string.
            var html =
                "<!DOCTYPE html>\n" +
                "<html lang=\"en\"><head>\n" +
                "<meta charset=\"utf-8\"/>\n" +
                "<meta name=\"pelbebex-canonical-redirect\" content=\"1\"/>\n" +
                "<meta http-equiv=\"refresh\" content=\"0;url=" + EscapeAttr(targetUrl) + "\"/>\n" +
                "<title>" + EscapeHtml(title) + "</title>\n" +
                "<script>location.replace(" + JsString(targetUrl) + ");</script>\n" +
                "</head><body><p><a href=\"" + EscapeAttr(targetUrl) + "\">Continue</a></p></body></html>\n";
            File.WriteAllText(path, html, Encoding.UTF8);
        }

        private static bool TryEnsureSymlink(string slugDir, string pluginDir)
        {
            // Symlinks are not created; slug entries are redirect stubs only.
            return false;
        }

        private static string EscapeHtml(string s)
        {
            return (s ?? "")
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }

        private static string EscapeAttr(string s)
        {
            return EscapeHtml(s);
        }

        private static string JsString(string s)
        {
            return "\"" + (s ?? "")
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n") + "\"";
        }
        /// <summary>
        /// Build the plugin catalog JSON (id, name, slug, url, installed) for every known route.
        /// </summary>
        public static JArray BuildPluginCatalog(string hsRoot)
        {
            var arr = new JArray();
            foreach (var route in All)
            {
                arr.Add(new JObject
                {
                    ["id"] = route.PluginId,
                    ["name"] = route.DisplayName,
                    ["slug"] = route.ShortSlug,
                    ["url"] = CanonicalHomeUrl(route),
                    ["installed"] = IsPluginInstalled(hsRoot, route)
                });
            }
            return arr;
        }

        public static bool IsPluginInstalled(string hsRoot, Route route)
        {
            if (route == null || string.IsNullOrWhiteSpace(hsRoot))
                return false;
            try
            {
                // Checked first, then the plugin's own folder, then legacy entry names; any hit
                // counts as installed and IO errors count as not installed.
                var canonicalEntry = Path.Combine(hsRoot, "html", "pelbebex", route.ShortSlug, route.HomePage);
                if (File.Exists(canonicalEntry))
                    return true;
                var primary = Path.Combine(hsRoot, "html", route.PluginId, route.HomePage);
                if (File.Exists(primary))
                    return true;
                // Fall back to the plugin's legacy entry filenames (eg. events.html).
                foreach (var name in LegacyEntryNames(route))
                {
                    if (File.Exists(Path.Combine(hsRoot, "html", route.PluginId, name)))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Event Designer and Export have their own legacy page names; every other plugin,
        /// including unknown ids, falls back to "manage.html".
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> LegacyEntryNames(Route route)
        {
            if (route == null)
                yield break;
            var id = route.PluginId ?? "";
            if (string.Equals(id, "PelbeBexEventDesigner", StringComparison.OrdinalIgnoreCase))
            {
                yield return "events.html";
                yield break;
            }
            if (string.Equals(id, "PelbeBexExport", StringComparison.OrdinalIgnoreCase))
            {
                yield return "pelbebex-export.html";
                yield break;
            }
            yield return "manage.html";
        }

        /// <summary>
        /// Call once per plugin init — refreshes the canonical slug redirects and writes
        /// redirects at the plugin's legacy entry pages.
        /// </summary>
        public static void EnsurePluginWebRoutes(string hsRoot, string pluginId)
        {
            var route = FindByPluginId(pluginId);
            if (route == null || string.IsNullOrWhiteSpace(hsRoot))
                return;
            EnsureCanonicalRoute(hsRoot, route);
            // Historical GUI aliases
            foreach (var legacy in LegacyEntryNames(route))
            {
                // Skips a legacy name equal to the home page, which would otherwise overwrite the
                // real home page with a redirect to itself.
                if (string.Equals(legacy, route.HomePage, StringComparison.OrdinalIgnoreCase))
                    continue;
                WriteLegacyRedirect(hsRoot, route, legacy, "/" + route.PluginId + "/" + route.HomePage);
            }
        }
    }
}
