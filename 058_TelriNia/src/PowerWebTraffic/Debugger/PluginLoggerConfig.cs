namespace TelriNia.PowerWebTraffic.Debugger
{
    /// <summary>
    /// Names the entities and attributes the logger reads its setting from and writes its records
    /// to. All of them must be set before CreateInstance is called, since queries are built from
    /// them.
    /// </summary>
    public class PluginLoggerConfig
    {
        // The name of the custom entity that hold plugin Logger Configuration.
        public string ConfigEntityName { get; set; }

        // The name of the primary name attribute in which plugin Logger configured.
        public string ConfigPrimaryAttributeName { get; set; }

        // The name of value attribute that should be 'all', 'info', 'warn', 'error' or empty.
        public string ConfigValueAttributeName { get; set; }

        // The name of the custom entity that hold plugin logs.
        public string LogEntityName { get; set; }

        // The name of the primary name attribute in the plugin log entity.
        public string LogPrimaryAttributeName { get; set; }

        // The name of the log level attribute in the plugin log entity.
        public string LogLevelAttributeName { get; set; }

        // The name of the log message attribute in the plugin log entity.
        public string LogMessageAttributeName { get; set; }
    }
}
