/*
 * Hosts the plugin inside HomeSeer. On start-up it sets up logging, loads the device-override and
 * room-conversion stores, installs page assets and registers four feature pages. After that,
 * PostBackProc answers those pages' JSON requests. Every setting lives in the plugin's INI file:
 * it is read through ReadIniConfig and written through SaveIniConfig, and both fall back quietly
 * when the host is unavailable. Device lists come from Exporter status rows, which are filtered by
 * the per-category export flags, annotated by DeviceOverrides and given rooms by RoomConversion.
 * Logging settings are applied again after each config save, so the HomeSeer log mirror follows
 * the stored values.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HomeSeer.PluginSdk;
using HomeSeer.PluginSdk.Logging;

namespace HSPI_PelbeBexExport
{
    public class HSPI : AbstractPlugin
    {
        public override bool SupportsConfigDevice { get { return false; } }
        public override int AccessLevel { get { return 1; } }
        public override string Id { get; } = "PelbeBexExport";
        public override string Name { get; } = "PelbeBex Export";
        /// <summary>
        /// Name of the INI file passed to every GetINISetting and SaveINISetting call in
        /// ReadIniConfig and SaveIniConfig.
        /// </summary>
        protected override string SettingsFileName { get; } = "PelbeBexExport.ini";

        public HSPI()
        {
            PluginLog.Step("HSPI ctor enter");
            // Settings may not be populated yet at construction; the log records -1 when it is
            // null.
            PluginLog.Step("HSPI ctor exit; Settings.Count=" + (Settings == null ? -1 : Settings.Count));
        }

        protected override void Initialize()
        {
            PluginLog.Step("Initialize() enter");
            PluginLog.LogEnvironment("Initialize");
            // Each start-up stage has its own try block, so a failure in logging setup, store
            // loading or page registration is logged and the later stages still run. Status is set
            // to Ok even when an inner stage failed.
            try
            {
                try
                {
                    PluginLog.Step("ApplyLoggingSettings");
                    ApplyLoggingSettings();
                    PluginLog.Step("ApplyLoggingSettings done");
                }
                catch (Exception logEx)
                {
                    PluginLog.Exception("ApplyLoggingSettings", logEx);
                }
                try
                {
                    PluginLog.Step("DeviceOverrides.EnsureLoaded");
                    // The override and room stores are loaded before any page can post to them;
                    // the counts logged come from fresh snapshots.
                    DeviceOverrides.EnsureLoaded();
                    PluginLog.Info("Overrides path=" + DeviceOverrides.ResolveStorePath()
                        + " count=" + DeviceOverrides.Snapshot().Count);
                    PluginLog.Step("RoomConversion.EnsureLoaded");
                    RoomConversion.EnsureLoaded();
                    PluginLog.Info("RoomConversion path=" + RoomConversion.ResolveStorePath()
                        + " count=" + RoomConversion.Snapshot().Count);
                }
                catch (Exception ovEx)
                {
                    PluginLog.Exception("DeviceOverrides/RoomConversion.EnsureLoaded", ovEx);
                }
                try
                {
                    // This shares a try block with the registrations, so if it throws, none of the
                    // four pages is registered.
                    PluginInstallAssets.EnsureInstalled();
                    PluginLog.Step("RegisterFeaturePage id=" + Id + " file=index.html label=Device overrides");
                    HomeSeerSystem.RegisterFeaturePage(Id, "index.html", Constants.Settings.FeaturePageLabel);
                    HomeSeerSystem.RegisterFeaturePage(Id, Constants.Settings.RoomConversionFeaturePageFile, Constants.Settings.RoomConversionFeaturePageLabel);
                    HomeSeerSystem.RegisterFeaturePage(Id, Constants.Settings.ExportOptionsFeaturePageFile, Constants.Settings.ExportOptionsFeaturePageLabel);
                    HomeSeerSystem.RegisterFeaturePage(Id, Constants.Settings.HelpFeaturePageFile, Constants.Settings.HelpFeaturePageLabel);
                    PluginLog.Step("RegisterFeaturePage done (device overrides + room conversion + export options + help)");
                }
                catch (Exception pageEx)
                {
                    PluginLog.Exception("RegisterFeaturePage", pageEx);
                }
                Status = PluginStatus.Ok();
                PluginLog.Step("Initialize() complete Status=Ok log=" + PluginLog.LogPath);
                TryHsLog("PelbeBex Export initialized. Startup log: " + PluginLog.LogPath);
            }
            catch (Exception ex)
            {
                // Reached only if something outside the inner blocks throws. A Fatal status is
                // tried first and, if setting that also fails, a Warning that points at the local
                // log file.
                PluginLog.Exception("Initialize() fatal", ex);
                try { Status = PluginStatus.Fatal("PelbeBex Export init failed: " + ex.Message); }
                catch
                {
                    try { Status = PluginStatus.Warning("PelbeBex Export init error — see " + PluginLog.LogPath); }
                    catch { }
                }
            }
        }

        protected override void BeforeReturnStatus()
        {
        }

        /// <summary>
        /// Writes one Info line to the HomeSeer log only when the host exists, HS logging is
        /// enabled in the INI file and the configured minimum level does not compare above Info.
        /// Any failure is written to the console instead, so start-up never fails because of
        /// logging.
        /// </summary>
        private void TryHsLog(string message)
        {
            try
            {
                if (HomeSeerSystem == null)
                    return;
                if (!ResolveHsLoggingEnabled())
                    return;
                var min = ResolveHsLogLevel();
                if (min > ELogType.Info)
                    return;
                HomeSeerSystem.WriteLog(ELogType.Info, message, Name, Id);
            }
            catch (Exception ex)
            {
                try { Console.WriteLine("PelbeBexExport WriteLog failed: " + ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Reads the two logging settings and pushes them into both the base class LogDebug flag
        /// and the PluginLog mirror. LogDebug is true only when HS logging is on and the level is
        /// Trace or Debug; for example, logging on with level Info gives false. Runs at start-up
        /// and after every setconfig, so changes apply without a restart.
        /// </summary>
        private void ApplyLoggingSettings()
        {
            bool hsOn = ResolveHsLoggingEnabled();
            ELogType level = ResolveHsLogLevel();
            LogDebug = hsOn && (level == ELogType.Trace || level == ELogType.Debug);
            // The ELogType level is cast directly to PluginLogLevel, and WriteHsLog casts it back,
            // so the mirror depends on the two enums sharing numeric values.
            PluginLog.ConfigureHsMirror(hsOn, (PluginLogLevel)level, WriteHsLog);
            PluginLog.Info("HS4 logging " + (hsOn ? "on" : "off") + " level=" + level + " LogDebug=" + LogDebug);
        }

        /// <summary>
        /// Callback handed to PluginLog as the mirror target; it does nothing until the host
        /// connection exists.
        /// </summary>
        private void WriteHsLog(PluginLogLevel logLevel, string message)
        {
            if (HomeSeerSystem == null)
                return;
            HomeSeerSystem.WriteLog((ELogType)logLevel, message, Name, Id);
        }

        private bool ResolveHsLoggingEnabled()
        {
            // A missing key reads back as "True", so logging defaults to on. HsLoggingDefault
            // applies only when the stored text is blank or is not a recognised boolean word.
            return ParseIniBool(ReadIniConfig(Constants.Settings.HsLoggingId, "True"), Constants.Settings.HsLoggingDefault);
        }

        private ELogType ResolveHsLogLevel()
        {
            // Parsing ignores case, so a stored "debug" yields Debug. A value that cannot be
            // parsed falls back to Info, not to the configured default.
            if (Enum.TryParse(ReadIniConfig(Constants.Settings.HsLogLevelId, Constants.Settings.HsLogLevelDefault), true, out ELogType level))
                return level;
            return ELogType.Info;
        }

        protected override bool OnSettingChange(string pageId, HomeSeer.Jui.Views.AbstractView currentView, HomeSeer.Jui.Views.AbstractView changedView)
        {
            return true;
        }

        /// <summary>
        /// Level names offered to the UI by getconfig. setconfig accepts any name that parses as
        /// ELogType, not only these five.
        /// </summary>
        private readonly static System.Collections.Generic.List<string> HsLogLevelOptions = new System.Collections.Generic.List<string> { "Trace", "Debug", "Info", "Warning", "Error" };

        /// <summary>
        /// Single JSON entry point for the feature pages. A request from any other page gets the
        /// plain text "error". The body's "action" field picks the handler, and an unknown action
        /// also gets "error". A thrown exception, including one from malformed JSON, becomes
        /// {"error": message}.
        /// </summary>
        public override string PostBackProc(string page, string data, string user, int userRights)
        {
            PluginLog.Info("PostBackProc page=" + page + " dataLen=" + (data == null ? 0 : data.Length));
            if (page != "index.html" && page != "pelbebex-export.html" && page != Constants.Settings.ExportOptionsFeaturePageFile && page != Constants.Settings.RoomConversionFeaturePageFile)
                return "error";

            var route = System.Diagnostics.Stopwatch.StartNew();
            string actionName = "";
            try
            {
                // An empty body becomes an empty object, so the action resolves to "" and falls
                // through to "error".
                var request = string.IsNullOrEmpty(data) ? new JObject() : JObject.Parse(data);
                string action = request["action"]?.ToString() ?? "";
                actionName = action;
                PluginLog.Info("PostBackProc action=" + (action ?? "(null)"));

                if (action == "getdevices")
                    return GetFilteredDevicesJson();
                if (action == "getdevicelist")
                    return GetDeviceListForUiJson();
                if (action == "getfilter")
                    return GetFilterConfigJson();
                if (action == "setfilter")
                    return SetFilterConfigJson(request);
                if (action == "getoverrides")
                    return GetOverridesJson();
                if (action == "setoverrides")
                    return SetOverridesJson(request);
                if (action == "getconfig")
                    return GetConfigJson();
                if (action == "setconfig")
                    return SetConfigJson(request);
                if (action == "getroommap")
                    return GetRoomMapJson();
                if (action == "setroommap")
                    return SetRoomMapJson(request);
                if (action == "allowedtypes")
                    return JsonConvert.SerializeObject(new { deviceTypes = DeviceOverrides.AllowedDeviceTypes, status = "OK" });
                return "error";
            }
            catch (Exception ex)
            {
                PluginLog.Exception("PostBackProc", ex);
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
            finally
            {
                // Timing is logged only for requests that got far enough to read a non-empty
                // action, and only when PostBackTiming reports it enabled. Its settings lookup
                // ignores the page id and reads the key from this plugin's INI file with an empty
                // default.
                if (!string.IsNullOrEmpty(actionName)
                    && PelbeBex.HS4Shared.PostBackTiming.IsEnabled(HomeSeerSystem, Id, (pid, key) => ReadIniConfig(key, "")))
                    PelbeBex.HS4Shared.PostBackTiming.Log(Id, actionName, route.ElapsedMilliseconds, null);
            }
        }

        /// <summary>
        /// Each category defaults to exported when its key is missing, unreadable or not a
        /// recognised boolean word.
        /// </summary>
        private ExportOptions ReadExportOptions()
        {
            return new ExportOptions
            {
                Lights = ReadExportFlag(Constants.Settings.ExportLightsId, true),
                Switches = ReadExportFlag(Constants.Settings.ExportSwitchesId, true),
                Blinds = ReadExportFlag(Constants.Settings.ExportBlindsId, true),
                Sensors = ReadExportFlag(Constants.Settings.ExportSensorsId, true),
                Locks = ReadExportFlag(Constants.Settings.ExportLocksId, true),
                Doors = ReadExportFlag(Constants.Settings.ExportDoorsId, true),
                Thermostats = ReadExportFlag(Constants.Settings.ExportThermostatsId, true),
                Fans = ReadExportFlag(Constants.Settings.ExportFansId, true),
                Media = ReadExportFlag(Constants.Settings.ExportMediaId, true),
                Network = ReadExportFlag(Constants.Settings.ExportNetworkId, true)
            };
        }

        private bool ReadExportFlag(string viewId, bool defaultValue)
        {
            // Passing null makes a missing key read as an empty string, which ParseIniBool turns
            // into defaultValue.
            return ParseIniBool(ReadIniConfig(viewId, null), defaultValue);
        }

        /// <summary>
        /// After trimming, accepts 1/true/yes/on and 0/false/no/off without regard to case.
        /// Anything else, including blank or null, returns defaultValue. For example, " Yes " gives
        /// true and "maybe" gives defaultValue.
        /// </summary>
        private static bool ParseIniBool(string raw, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return defaultValue;
            string t = raw.Trim();
            if (t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase)
                || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || t.Equals("on", StringComparison.OrdinalIgnoreCase))
                return true;
            if (t == "0" || t.Equals("false", StringComparison.OrdinalIgnoreCase)
                || t.Equals("no", StringComparison.OrdinalIgnoreCase)
                || t.Equals("off", StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Reports the stored flags rather than the request, so SetFilterConfigJson can return it
        /// as confirmation of what was actually saved.
        /// </summary>
        private string GetFilterConfigJson()
        {
            var opts = ReadExportOptions();
            return JsonConvert.SerializeObject(new
            {
                exportLights = opts.Lights,
                exportSwitches = opts.Switches,
                exportBlinds = opts.Blinds,
                exportSensors = opts.Sensors,
                exportLocks = opts.Locks,
                exportDoors = opts.Doors,
                exportThermostats = opts.Thermostats,
                exportFans = opts.Fans,
                exportMedia = opts.Media,
                exportNetwork = opts.Network,
                pluginVersion = PluginVersionString(),
                status = "OK"
            });
        }

        private string SetFilterConfigJson(JObject request)
        {
            // Keys that are absent or null in the request are skipped, so a partial update leaves
            // the other flags untouched. Non-boolean tokens are parsed as text with true as the
            // fallback: "off" saves False and "xyz" saves True.
            void Apply(string jsonKey, string viewId)
            {
                var token = request[jsonKey];
                if (token == null || token.Type == JTokenType.Null)
                    return;
                bool val = token.Type == JTokenType.Boolean
                    ? token.Value<bool>()
                    : ParseIniBool(token.ToString(), true);
                SaveIniConfig(viewId, val ? "True" : "False");
            }

            Apply("exportLights", Constants.Settings.ExportLightsId);
            Apply("exportSwitches", Constants.Settings.ExportSwitchesId);
            Apply("exportBlinds", Constants.Settings.ExportBlindsId);
            Apply("exportSensors", Constants.Settings.ExportSensorsId);
            Apply("exportLocks", Constants.Settings.ExportLocksId);
            Apply("exportDoors", Constants.Settings.ExportDoorsId);
            Apply("exportThermostats", Constants.Settings.ExportThermostatsId);
            Apply("exportFans", Constants.Settings.ExportFansId);
            Apply("exportMedia", Constants.Settings.ExportMediaId);
            Apply("exportNetwork", Constants.Settings.ExportNetworkId);
            return GetFilterConfigJson();
        }

        /// <summary>
        /// Returns the assembly version as text, or an empty string when the version is missing or
        /// cannot be read.
        /// </summary>
        private static string PluginVersionString()
        {
            try
            {
                var v = typeof(HSPI).Assembly.GetName().Version;
                return v == null ? "" : v.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the stored token itself alongside a configured flag; an empty stored token
        /// yields "" and false.
        /// </summary>
        private string GetConfigJson()
        {
            string token = ResolveApiToken();
            return JsonConvert.SerializeObject(new
            {
                apiBaseUrl = ResolveApiBaseUrl(),
                apiToken = token ?? "",
                apiTokenConfigured = !string.IsNullOrEmpty(token),
                hsLogging = ResolveHsLoggingEnabled(),
                hsLogLevel = ResolveHsLogLevel().ToString(),
                hsLogLevelOptions = HsLogLevelOptions,
                pluginVersion = PluginVersionString(),
                status = "OK"
            });
        }

        /// <summary>
        /// Lists every stored room mapping together with the room name RoomConversion resolves from
        /// its two location fields, so the page can show the effective result beside the raw entry.
        /// </summary>
        private string GetRoomMapJson()
        {
            return JsonConvert.SerializeObject(new
            {
                rooms = System.Linq.Enumerable.Select(RoomConversion.Snapshot(), e => new
                {
                    location = e.Location,
                    location2 = e.Location2,
                    pelbebexRoom = e.PelbebexRoom,
                    exclude = e.Exclude,
                    resolvedRoom = RoomConversion.ResolveRoomName(e.Location, e.Location2, e)
                }),
                pluginVersion = PluginVersionString(),
                status = "OK"
            });
        }

        /// <summary>
        /// Entries that are not objects are skipped. The room name may come from pelbebexRoom or
        /// pelbebex_room, and a missing exclude means false. When "rooms" is absent or not an
        /// array, SetMany still runs, with an empty list. The saved count is the number of parsed
        /// entries passed on.
        /// </summary>
        private string SetRoomMapJson(JObject request)
        {
            var items = new System.Collections.Generic.List<RoomConversionSetItem>();
            var arr = request["rooms"] as JArray;
            if (arr != null)
            {
                foreach (var tok in arr)
                {
                    var o = tok as JObject;
                    if (o == null)
                        continue;
                    string hsLoc = o["location"]?.ToString() ?? "";
                    string hsLoc2 = o["location2"]?.ToString() ?? "";
                    string pelbebexRoom = o["pelbebexRoom"]?.ToString() ?? o["pelbebex_room"]?.ToString() ?? "";
                    // An exclude value that is present but cannot be read as a boolean throws;
                    // PostBackProc turns that into an error response before SetMany runs, so
                    // nothing from the request is saved.
                    bool exclude = o["exclude"] != null && o["exclude"].Value<bool>();
                    items.Add(new RoomConversionSetItem(hsLoc, hsLoc2, pelbebexRoom, exclude));
                }
            }
            RoomConversion.SetMany(items);
            return JsonConvert.SerializeObject(new
            {
                saved = items.Count,
                pluginVersion = PluginVersionString(),
                status = "OK"
            });
        }

        /// <summary>
        /// Saves only what the request carries. A blank base URL is replaced by the default, the
        /// token is cleared only by an explicit clearApiToken, and the log level is saved only when
        /// it parses.
        /// </summary>
        private string SetConfigJson(JObject request)
        {
            string baseUrl = request["apiBaseUrl"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(baseUrl))
                baseUrl = Constants.Settings.ApiBaseUrlDefault;
            SaveIniConfig(Constants.Settings.ApiBaseUrlId, baseUrl);
            // Flush the getstatus cache so a just-entered base URL / token takes effect immediately
            // instead of being served a stale cached result from the prior settings.
            Exporter.InvalidateGetStatusCache();

            // clearApiToken takes precedence over apiToken when both are sent. A text value is
            // parsed with false as the fallback, so "yes" clears the token but "maybe" does not.
            if (request["clearApiToken"] != null && request["clearApiToken"].Type != JTokenType.Null && (request["clearApiToken"].Type == JTokenType.Boolean ? request["clearApiToken"].Value<bool>() : ParseIniBool(request["clearApiToken"].ToString(), false)))
            {
                SaveIniConfig(Constants.Settings.ApiTokenId, "");
            }
            else if (request["apiToken"] != null && request["apiToken"].Type != JTokenType.Null)
            {
                string token = request["apiToken"].ToString() ?? "";
                // Do not clear token when UI sends empty during save (stale fetch); use clearApiToken explicitly.
                if (!string.IsNullOrEmpty(token))
                    SaveIniConfig(Constants.Settings.ApiTokenId, token);
            }
            // A non-boolean hsLogging value is parsed as text, with on as the fallback.
            if (request["hsLogging"] != null && request["hsLogging"].Type != JTokenType.Null)
            {
                bool hsOn = request["hsLogging"].Type == JTokenType.Boolean
                    ? request["hsLogging"].Value<bool>()
                    : ParseIniBool(request["hsLogging"].ToString(), true);
                SaveIniConfig(Constants.Settings.HsLoggingId, hsOn ? "True" : "False");
            }

            string reqLevel = request["hsLogLevel"]?.ToString()?.Trim();
            // Stored under the enum's own name, so "debug" is saved as "Debug"; an unknown name
            // leaves the stored level unchanged.
            if (!string.IsNullOrEmpty(reqLevel) && Enum.TryParse(reqLevel, true, out ELogType parsedLevel))
                SaveIniConfig(Constants.Settings.HsLogLevelId, parsedLevel.ToString());

            // Applied after all saves so LogDebug and the HS mirror pick up the new flag and level
            // within this same request.
            ApplyLoggingSettings();

            // The token is read again from the INI file to report what is actually stored, while
            // apiBaseUrl echoes the value just written.
            string storedToken = ResolveApiToken();
            return JsonConvert.SerializeObject(new
            {
                status = "OK",
                apiBaseUrl = baseUrl,
                apiToken = storedToken ?? "",
                apiTokenConfigured = !string.IsNullOrEmpty(storedToken),
                hsLogging = ResolveHsLoggingEnabled(),
                hsLogLevel = ResolveHsLogLevel().ToString()
            });
        }

        /// <summary>
        /// Refs become string keys because JSON object keys are strings; for example, ref 42
        /// appears as "42".
        /// </summary>
        private string GetOverridesJson()
        {
            var snap = DeviceOverrides.Snapshot();
            var dict = System.Linq.Enumerable.ToDictionary(
                snap,
                kv => kv.Key.ToString(),
                kv => new { exclude = kv.Value.Exclude, deviceType = kv.Value.DeviceType });
            return JsonConvert.SerializeObject(new { overrides = dict, status = "OK" });
        }

        private string SetOverridesJson(JObject request)
        {
            var items = new System.Collections.Generic.List<DeviceOverrideSetItem>();
            var arr = request["overrides"] as JArray;
            if (arr != null)
            {
                foreach (var tok in arr)
                {
                    var o = tok as JObject;
                    if (o == null)
                        continue;
                    // Entries without a ref, or whose ref text is not an integer, are skipped; a
                    // string such as "42" is accepted.
                    var refTok = o["ref"];
                    int refId;
                    if (refTok == null || !int.TryParse(refTok.ToString(), out refId))
                        continue;
                    bool exclude = o["exclude"] != null && o["exclude"].Value<bool>();
                    // The device type may come from deviceType or pelbebex_device_type, and stays
                    // null when neither is present.
                    string dt = o["deviceType"]?.ToString() ?? o["pelbebex_device_type"]?.ToString();
                    items.Add(new DeviceOverrideSetItem(refId, exclude, dt));
                }
            }
            DeviceOverrides.SetMany(items);
            return JsonConvert.SerializeObject(new { saved = items.Count, status = "OK" });
        }

        /// <summary>
        /// Export path: fetch the status rows, keep the enabled categories, annotate them with
        /// overrides, drop excluded devices, then map rooms.
        /// </summary>
        private string GetFilteredDevicesJson()
        {
            string baseUrl = ResolveApiBaseUrl();
            // ResolveApiBaseUrl already substitutes the default for a blank setting, so
            // needsConfig appears only when that default is also empty. filterConfig is the filter
            // JSON nested as a string, not as an object.
            if (string.IsNullOrEmpty(baseUrl))
                return JsonConvert.SerializeObject(new { needsConfig = true, filterConfig = GetFilterConfigJson() });

            string token = ResolveApiToken();
            ExportOptions options = ReadExportOptions();
            System.Collections.Generic.List<JObject> rows = Exporter.FetchGetStatus(baseUrl, token, false);
            // A null row list counts as a failed fetch; an empty list continues through the
            // pipeline.
            if (rows == null)
                return JsonConvert.SerializeObject(new { error = "Failed to fetch getstatus from HS4. Check API base URL (e.g. http://127.0.0.1:80)." });
            var filtered = Exporter.FilterDevices(rows, options);
            DeviceOverrides.AnnotateDevices(filtered);
            var excluded = DeviceOverrides.ApplyExcludeFilter(filtered);
            return JsonConvert.SerializeObject(new { devices = RoomConversion.ApplyToDevices(excluded), pluginVersion = PluginVersionString(), status = "OK" });
        }

        /// <summary>
        /// Builds the table for the device page. Unlike GetFilteredDevicesJson it keeps excluded
        /// devices, so the page can show and toggle them, and it adds parent names and per-room
        /// summary counts.
        /// </summary>
        private string GetDeviceListForUiJson()
        {
            string baseUrl = ResolveApiBaseUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return JsonConvert.SerializeObject(new { error = "Set API base URL first (e.g. http://127.0.0.1:80)." });
            string token = ResolveApiToken();
            var rows = Exporter.FetchGetStatus(baseUrl, token, false);
            if (rows == null)
                return JsonConvert.SerializeObject(new { error = "Failed to fetch getstatus from HS4. Check API base URL." });
            var opts = ReadExportOptions();
            var filtered = Exporter.FilterDevices(rows, opts);
            DeviceOverrides.AnnotateDevices(filtered);
            // Room rows are built from the category-filtered, annotated devices before room
            // conversion is applied.
            var roomRows = RoomConversion.BuildRoomTableRows(filtered);
            var converted = RoomConversion.ApplyToDevices(filtered);
            // Converted devices are indexed by ref first, so a parent is found wherever it sits in
            // the list; when a ref repeats, the last device wins.
            var byRef = new System.Collections.Generic.Dictionary<int, JObject>();
            foreach (var d in converted)
            {
                int dr = Exporter.DeviceRefPublic(d);
                if (dr != 0)
                    byRef[dr] = d;
            }
            var list = new System.Collections.Generic.List<object>();
            foreach (var d in converted)
            {
                int dr = Exporter.DeviceRefPublic(d);
                // Rows without a positive ref are left out of the list.
                if (dr <= 0)
                    continue;
                int? rel = Exporter.RelationshipPublic(d);
                int? parentRef = Exporter.ParentRefPublic(d);
                // A feature (relationship 4) without a parent ref takes its parent from the first associated device.
                if (parentRef == null && rel == 4)
                {
                    var assoc = (d["associated_devices"] ?? d["AssociatedDevices"]) as JArray;
                    int ar;
                    if (assoc != null && assoc.Count > 0 && int.TryParse(assoc[0].ToString(), out ar) && ar > 0)
                        parentRef = ar;
                }
                string parentName = null;
                JObject parentDev;
                // The parent name stays null when the parent ref is not among the filtered
                // devices, for example when the parent's category is disabled.
                if (parentRef != null && byRef.TryGetValue(parentRef.Value, out parentDev))
                    parentName = parentDev["name"]?.ToString() ?? parentDev["Name"]?.ToString();
                string name = d["name"]?.ToString() ?? d["Name"]?.ToString() ?? "";
                // Each field tries the converted key first, then the lowercase and PascalCase
                // spellings, and ends at an empty string.
                string hsLoc = d[RoomConversion.HsLocationField]?.ToString() ?? d["location"]?.ToString() ?? d["Location"]?.ToString() ?? "";
                string hsLoc2 = d[RoomConversion.HsLocation2Field]?.ToString() ?? d["location2"]?.ToString() ?? d["Location2"]?.ToString() ?? "";
                string pelbebexRoom = d[RoomConversion.RoomField]?.ToString() ?? "";
                string hs4Type = d["device_type_string"]?.ToString() ?? d["Device_Type_String"]?.ToString() ?? "";
                string status = d["status"]?.ToString() ?? "";
                bool pelbebexExclude = d[DeviceOverrides.ExcludeField] != null && d[DeviceOverrides.ExcludeField].Value<bool>();
                string pelbebexDeviceType = d[DeviceOverrides.DeviceTypeField]?.ToString() ?? "";
                list.Add(new {
                    @ref = dr,
                    name = name,
                    location = hsLoc,
                    location2 = hsLoc2,
                    hsLocation = hsLoc,
                    hsLocation2 = hsLoc2,
                    pelbebex_room = pelbebexRoom,
                    hs4Type = hs4Type,
                    relationship = rel,
                    parent_ref = parentRef,
                    parent_name = parentName,
                    status = status,
                    pelbebex_exclude = pelbebexExclude,
                    pelbebex_device_type = pelbebexDeviceType
                });
            }
            // Counts room rows that have a mapping, are not excluded and name a non-empty room. A
            // row with any of those keys missing or holding another type is not counted.
            int withMap = System.Linq.Enumerable.Count(roomRows, r =>
            {
                object hm;
                object ex;
                return r.TryGetValue("hasMapping", out hm) && hm is bool && (bool)hm
                    && r.TryGetValue("exclude", out ex) && ex is bool && !(bool)ex
                    && r.TryGetValue("pelbebexRoom", out var room) && !string.IsNullOrEmpty(room != null ? room.ToString() : null);
            });
            // Counts room rows whose exclude value is the boolean true.
            int manuallyExcluded = System.Linq.Enumerable.Count(roomRows, r =>
            {
                object ex;
                return r.TryGetValue("exclude", out ex) && ex is bool && (bool)ex;
            });
            return JsonConvert.SerializeObject(new { devices = list, roomRows = roomRows, count = list.Count, roomRowsWithMapping = withMap, roomRowsExcluded = manuallyExcluded, pluginVersion = PluginVersionString(), status = "OK" });
        }

        /// <summary>
        /// A blank or whitespace setting falls back to the default; a stored value is returned
        /// trimmed.
        /// </summary>
        private string ResolveApiBaseUrl()
        {
            string baseUrl = ReadIniConfig(Constants.Settings.ApiBaseUrlId, Constants.Settings.ApiBaseUrlDefault);
            if (!string.IsNullOrWhiteSpace(baseUrl))
                return baseUrl.Trim();
            return Constants.Settings.ApiBaseUrlDefault;
        }

        private string ResolveApiToken()
        {
            // Never returns null; a missing token becomes an empty string.
            return ReadIniConfig(Constants.Settings.ApiTokenId, "") ?? "";
        }

        /// <summary>
        /// Reads from the plugin's own INI section. When the host is not connected or the read
        /// throws, it returns defaultValue unchanged, which may be null; the host call itself is
        /// given "" in place of null.
        /// </summary>
        private string ReadIniConfig(string key, string defaultValue)
        {
            try
            {
                if (HomeSeerSystem == null) return defaultValue;
                return HomeSeerSystem.GetINISetting(Constants.Settings.IniConfigSection, key, defaultValue ?? "", SettingsFileName);
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Does nothing when the host is not connected and swallows write failures, so callers get
        /// no indication of whether a value was saved.
        /// </summary>
        private void SaveIniConfig(string key, string value)
        {
            try
            {
                if (HomeSeerSystem == null) return;
                HomeSeerSystem.SaveINISetting(Constants.Settings.IniConfigSection, key, value ?? "", SettingsFileName);
            }
            catch { }
        }
    }
}
