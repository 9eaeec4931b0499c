namespace HSPI_PelbeBexExport
{
    /// <summary>
    /// Device category used when grouping exported devices.
    /// </summary>
    public enum ExportCategory
    {
        None,
        Media,
        Network,
        Blinds,
        Doors,
        Locks,
        Sensors,
        Lights,
        Switches,
        Thermostats,
        Fans,
    }

    /// <summary>
    /// Severity for the plugin log.
    /// </summary>
    public enum PluginLogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
    }
}
