/*
 * Times a piece of PostBack work and writes its duration to the console, but only for plugins
 * whose postback_timing INI value reads 1, true or yes. Time looks up that setting through the
 * supplied reader on every call, and when it is off it runs the work untimed.
 */
using System;
using System.Diagnostics;
using HomeSeer.PluginSdk;

namespace PelbeBex.HS4Shared
{
    /// <summary>
    /// Optional PostBack duration logging, switched on per plugin by the <c>postback_timing</c> INI key.
    /// </summary>
    public static class PostBackTiming
    {
        public const string IniKey = "postback_timing";

        /// <summary>
        /// Gives false for a null controller, a blank plugin id, a missing reader or any exception
        /// from the reader; the value is trimmed and compared ignoring case, so " Yes " turns
        /// timing on.
        /// </summary>
        public static bool IsEnabled(IHsController hs, string pluginId, Func<string, string, string> readIni)
        {
            if (hs == null || string.IsNullOrWhiteSpace(pluginId) || readIni == null)
                return false;
            try
            {
                var value = (readIni(pluginId, IniKey) ?? "").Trim();
                return value == "1" ||
                       value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static T Time<T>(IHsController hs, string pluginId, Func<string, string, string> readIni,
            string action, Func<T> work)
        {
            if (work == null)
                throw new ArgumentNullException("work");
            if (!IsEnabled(hs, pluginId, readIni))
                return work();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return work();
            }
            finally
            {
                // Runs in finally, so the time is logged even when work throws, and the exception
                // still reaches the caller.
                stopwatch.Stop();
                Log(pluginId, action, stopwatch.ElapsedMilliseconds, null);
            }
        }

        public static void Log(string pluginId, string action, long elapsedMs, string detail)
        {
            var line = "PostBack timing plugin=" + (pluginId ?? "?") +
                       " action=" + (action ?? "?") +
                       " ms=" + elapsedMs.ToString();
            if (!string.IsNullOrWhiteSpace(detail))
                line = line + " " + detail;
            try
            {
                // Console failures are ignored so that logging never breaks the PostBack.
                Console.WriteLine(line);
            }
            catch
            {
            }
        }
    }
}
