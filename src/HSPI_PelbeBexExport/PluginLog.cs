/*
 * Logs each message as one timestamped line to the console, to a log file under the base
 * directory, and optionally to an Event Log writer supplied by ConfigureHsMirror. Info, Warn,
 * Error, Step and Exception all go through Write. Write formats the line, appends it to the file
 * under a lock and then calls TryMirrorToHs. EnsurePath picks the file path lazily on first use,
 * and the path can switch to a fallback file if appending fails. Mirroring stays off until
 * ConfigureHsMirror gets a non-null writer, and then passes only levels at or above the chosen
 * minimum.
 */
using System;
using System.Text;
using System.Threading;

namespace HSPI_PelbeBexExport
{
    /// <summary>
    /// File log (startup.log) plus optional mirror into the HomeSeer Event Log.
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Serializes file appends and path changes across threads.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until EnsurePath runs; after that it holds either Data/PelbeBexExport/startup.log
        /// or the fallback file in the base directory.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Last step number handed out; it is only changed through Interlocked.Increment.
        /// </summary>
        private static int _seq;

        /// <summary>Mirrored messages at or above this level go to Event Log.</summary>
        private static volatile int _hsMinLevel = (int)PluginLogLevel.Info;

        /// <summary>
        /// True only when mirroring was requested and a writer was given.
        /// </summary>
        private static volatile bool _hsEnabled;
        /// <summary>
        /// Delegate that writes to the Event Log; TryMirrorToHs reads it once per message.
        /// </summary>
        private static Action<PluginLogLevel, string> _hsWrite;

        /// <summary>
        /// Reading the path creates it, its folder and the session header on first use.
        /// </summary>
        public static string LogPath
        {
            get
            {
                EnsurePath();
                return _logPath;
            }
        }

        /// <summary>Wire the file logger to the HomeSeer Event Log (not the Application console).</summary>
        public static void ConfigureHsMirror(bool enabled, PluginLogLevel minLevel, Action<PluginLogLevel, string> write)
        {
            // Passing enabled=true with a null writer still leaves mirroring off.
            _hsEnabled = enabled && write != null;
            // Compared as the numeric enum value, from Trace 0 up to Error 4; for example,
            // minLevel Warning (3) mirrors Warn and Error but not Info (2).
            _hsMinLevel = (int)minLevel;
            _hsWrite = write;
        }

        public static void Info(string message) => Write("INFO", message, null, PluginLogLevel.Info);

        public static void Warn(string message) => Write("WARN", message, null, PluginLogLevel.Warning);

        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex, PluginLogLevel.Error);

        /// <summary>
        /// Steps are logged at Debug, so with the default Info minimum they reach the file and
        /// console but not the Event Log.
        /// </summary>
        public static void Step(string step)
        {
            // Step numbers start at 1 and go up once per call. The label uses the value the
            // increment returned, so two threads calling together never print the same number.
            int seq = Interlocked.Increment(ref _seq);
            Write("STEP", "#" + seq + " " + step, null, PluginLogLevel.Debug);
        }

        public static void Exception(string context, Exception ex) =>
            Write("ERROR", context, ex, PluginLogLevel.Error);

        /// <summary>
        /// Logs process, runtime, assembly and log-path facts as separate Info lines, each with its
        /// own timestamp and tagged with the given phase.
        /// </summary>
        public static void LogEnvironment(string phase)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                Info("=== Environment (" + phase + ") ===");
                Info("TimeUtc=" + DateTime.UtcNow.ToString("o"));
                Info("BaseDirectory=" + (AppDomain.CurrentDomain.BaseDirectory ?? "(null)"));
                // Safe turns a throwing property into "(error: ...)" text, so one failed read does
                // not skip the lines after it.
                Info("CurrentDirectory=" + Safe(() => Environment.CurrentDirectory));
                Info("OSVersion=" + Environment.OSVersion);
                Info("Is64BitProcess=" + Environment.Is64BitProcess);
                Info("CLR=" + Environment.Version);
                Info("Assembly=" + asm.FullName);
                Info("AssemblyLocation=" + Safe(() => asm.Location));
                // Reading LogPath here also runs EnsurePath if no line has been written yet.
                Info("LogPath=" + LogPath);

                try
                {
                    // Each dependency is reported for both the base directory and
                    // bin/PelbeBexExport, the two places the plugin's files can sit.
                    string[] deps = { "PluginSdk.dll", "HSCF.dll", "Newtonsoft.Json.dll", "HSPI_PelbeBexExport.exe.config" };
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
                    foreach (string d in deps)
                    {
                        string rootPath = System.IO.Path.Combine(baseDir, d);
                        string binPath = System.IO.Path.Combine(baseDir, "bin", "PelbeBexExport", d);
                        Info("Exists " + d + " root=" + System.IO.File.Exists(rootPath) +
                             " bin/PelbeBexExport=" + System.IO.File.Exists(binPath));
                    }
                }
                catch (Exception ex)
                {
                    // The inner catch keeps a probe failure from hiding the environment lines
                    // already written.
                    Warn("Dependency probe failed: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Error("LogEnvironment failed", ex);
            }
        }

        /// <summary>
        /// Each call adds another handler, so calling this twice logs every unhandled exception
        /// twice.
        /// </summary>
        public static void HookUnhandledExceptions()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    // ExceptionObject need not be an Exception; in that case ex is null and only
                    // the message line is written.
                    var ex = args.ExceptionObject as Exception;
                    Error("UnhandledException (IsTerminating=" + args.IsTerminating + ")", ex);
                };
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Builds the line once and sends it to the console, the file and the mirror, in that
        /// order; a failure in one target is swallowed so the others still run.
        /// </summary>
        private static void Write(string level, string message, Exception ex, PluginLogLevel hsType)
        {
            var sb = new StringBuilder();
            // Uses local time to the millisecond; the session header and the TimeUtc line use the
            // round-trip "o" format instead.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.Append(" [");
            sb.Append(level);
            sb.Append("] ");
            sb.Append(message ?? "");

            // The file line carries the full type name, the message and the full ToString with its
            // stack trace; the mirror gets only a short form.
            if (ex != null)
            {
                sb.Append(" | ");
                sb.Append(ex.GetType().FullName);
                sb.Append(": ");
                sb.Append(ex.Message);
                sb.Append(Environment.NewLine);
                sb.Append(ex.ToString());
            }

            string line = sb.ToString();
            try
            {
                // Console output happens outside the lock, so lines from different threads may
                // reach the console in a different order than the file.
                Console.WriteLine("PelbeBexExport " + line);
            }
            catch
            {
                // ignore
            }

            // Holding Gate makes EnsurePath and the append run one thread at a time, so lines
            // never interleave within the file.
            lock (Gate)
            {
                try
                {
                    EnsurePath();
                    System.IO.File.AppendAllText(_logPath, line + Environment.NewLine);
                }
                catch
                {
                    try
                    {
                        // If the chosen log file cannot be appended to, the line goes to the
                        // base-directory fallback and _logPath switches to it for all later
                        // writes; if that also fails, the line is lost from the file only.
                        string fallback = System.IO.Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory ?? ".",
                            "HSPI_PelbeBexExport_startup.log");
                        System.IO.File.AppendAllText(fallback, line + Environment.NewLine);
                        _logPath = fallback;
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            // Called outside the lock, so a slow Event Log writer does not hold up file logging on
            // other threads.
            TryMirrorToHs(hsType, message, ex);
        }

        private static void TryMirrorToHs(PluginLogLevel hsType, string message, Exception ex)
        {
            if (!_hsEnabled)
            {
                return;
            }

            // Messages below the minimum stop here; with the default Info minimum, Debug and Trace
            // are dropped.
            if ((int)hsType < _hsMinLevel)
            {
                return;
            }

            // Copies the delegate to a local, so the null check and the call use the same value
            // even if ConfigureHsMirror runs meanwhile.
            Action<PluginLogLevel, string> w = _hsWrite;
            if (w == null)
            {
                return;
            }

            try
            {
                string hsMsg = message ?? "";
                if (ex != null)
                {
                    // Adds only the short exception type name and message; the stack trace stays
                    // in the file.
                    hsMsg = hsMsg + " | " + ex.GetType().Name + ": " + ex.Message;
                }
                w(hsType, hsMsg);
            }
            catch
            {
                // never break plugin on Event Log failure
            }
        }

        /// <summary>
        /// Picks the log path once; later calls return at once because _logPath is no longer empty.
        /// </summary>
        private static void EnsurePath()
        {
            if (!string.IsNullOrEmpty(_logPath))
            {
                return;
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
            string logDir = System.IO.Path.Combine(baseDir, "Data", "PelbeBexExport");
            try
            {
                if (!System.IO.Directory.Exists(logDir))
                {
                    System.IO.Directory.CreateDirectory(logDir);
                }
                _logPath = System.IO.Path.Combine(logDir, "startup.log");
            }
            catch
            {
                // If Data/PelbeBexExport cannot be created, the log goes straight to the base
                // directory.
                _logPath = System.IO.Path.Combine(baseDir, "HSPI_PelbeBexExport_startup.log");
            }

            try
            {
                // A header with the open time and process id is appended each time a path is
                // chosen, so runs that share one file can be told apart.
                string session = Environment.NewLine +
                                 "======== PelbeBex Export log open " + DateTime.Now.ToString("o") +
                                 " pid=" + System.Diagnostics.Process.GetCurrentProcess().Id +
                                 " ========" + Environment.NewLine;
                System.IO.File.AppendAllText(_logPath, session);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Runs f and returns its text, "(null)" for a null result, or "(error: message)" if it
        /// throws.
        /// </summary>
        private static string Safe(Func<string> f)
        {
            try
            {
                return f() ?? "(null)";
            }
            catch (Exception ex)
            {
                return "(error: " + ex.Message + ")";
            }
        }
    }
}
