// Stand-in for the hub's plugin SDK and the HS4 hub: the SDK types the plug-in uses, with only the
// members it calls or overrides.
using System;

namespace HomeSeer.PluginSdk.Logging
{
    /// <summary>Hub log levels, lowest first (the plug-in casts them to and from PluginLogLevel).</summary>
    public enum ELogType
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
    }
}

namespace HomeSeer.Jui.Views
{
    /// <summary>A settings page view.</summary>
    public abstract class AbstractView
    {
    }
}

namespace HomeSeer.PluginSdk
{
    using HomeSeer.PluginSdk.Logging;

    /// <summary>What the plug-in calls on the hub.</summary>
    public interface IHsController
    {
        void WriteLog(ELogType logType, string message, string pluginName, string pluginId);
        string GetINISetting(string section, string key, string defaultValue, string fileName);
        void SaveINISetting(string section, string key, string value, string fileName);
        void RegisterFeaturePage(string pluginId, string pageFile, string linkText);
    }

    /// <summary>The plug-in's health as the hub shows it.</summary>
    public sealed class PluginStatus
    {
        public string Level { get; }
        public string Message { get; }

        private PluginStatus(string level, string message)
        {
            Level = level;
            Message = message;
        }

        public static PluginStatus Ok() => new PluginStatus("Ok", "");
        public static PluginStatus Warning(string message) => new PluginStatus("Warning", message);
        public static PluginStatus Fatal(string message) => new PluginStatus("Fatal", message);

        public override string ToString() => string.IsNullOrEmpty(Message) ? Level : Level + ": " + Message;
    }
}
