/*
 * Holds the fixed strings for the plugin's settings. Each option pairs a key constant ending in Id
 * with a readable label ending in Name, and some options add a Default value. The remaining
 * constants give an INI section name and the file names and labels of the feature pages.
 */
namespace HSPI_PelbeBexExport.Constants
{
    public static class Settings
    {
        /// <summary>
        /// The ten Export constants below follow one pattern: a snake_case key and a label naming
        /// the device kinds it covers. Changing an Id value would stop it matching any value
        /// already saved under the old key.
        /// </summary>
        public const string ExportLightsId = "export_lights"; public const string ExportLightsName = "Export lights / dimmers / outlets";
        public const string ExportSwitchesId = "export_switches"; public const string ExportSwitchesName = "Export switches / relays / buttons";
        public const string ExportBlindsId = "export_blinds"; public const string ExportBlindsName = "Export blinds / shades / curtains";
        public const string ExportSensorsId = "export_sensors"; public const string ExportSensorsName = "Export sensors (motion, temp, humidity, contact)";
        public const string ExportLocksId = "export_locks"; public const string ExportLocksName = "Export locks";
        public const string ExportDoorsId = "export_doors"; public const string ExportDoorsName = "Export doors / garage / pet doors";
        public const string ExportThermostatsId = "export_thermostats"; public const string ExportThermostatsName = "Export thermostats / climate";
        public const string ExportFansId = "export_fans"; public const string ExportFansName = "Export fans";
        public const string ExportMediaId = "export_media"; public const string ExportMediaName = "Export media / AV";
        public const string ExportNetworkId = "export_network"; public const string ExportNetworkName = "Export network / maintenance";
        /// <summary>
        /// Only the API base URL, the logging switch and the log level have defaults here. The
        /// token has none.
        /// </summary>
        public const string ApiBaseUrlId = "api_base_url"; public const string ApiBaseUrlName = "HS4 JSON API base URL (for filtered getdevices)"; public const string ApiBaseUrlDefault = "http://127.0.0.1:80";
        public const string ApiTokenId = "api_token"; public const string ApiTokenName = "API token (optional, for plugin getdevices)";
        public const string HsLoggingId = "hs_logging"; public const string HsLoggingName = "Write plugin messages to HS4 log"; public const bool HsLoggingDefault = true;
        /// <summary>
        /// The default log level is held as the string "Info", not as a typed value.
        /// </summary>
        public const string HsLogLevelId = "hs_log_level"; public const string HsLogLevelName = "HS4 log level"; public const string HsLogLevelDefault = "Info";
        public const string IniConfigSection = "Config";
        public const string FeaturePageLabel = "Device overrides";
        /// <summary>
        /// Each feature page has a file name and a label. FeaturePageLabel above has no matching
        /// file constant.
        /// </summary>
        public const string ExportOptionsFeaturePageFile = "export-options.html";
        public const string ExportOptionsFeaturePageLabel = "Export options";
        public const string RoomConversionFeaturePageFile = "room-conversion.html";
        public const string RoomConversionFeaturePageLabel = "Room conversion";
        public const string HelpFeaturePageFile = "help.html";
        public const string HelpFeaturePageLabel = "Help";
    }
}
