namespace TelriNia.PowerWebTraffic.WebTrafficPlugin.Debugger
{
    /// <summary>
    /// Holds entity and attribute names for plug-in settings and for log records, so those names
    /// can be set instead of hard-coded.
    /// </summary>
    public class PluginLoggerConfig
    {
        private string _ConfigEntityName; //Entity name for plugin configuartion
        private string _ConfigPrimaryAttributeName; // Plugin configuartion record entity primary attribute name
        private string _ConfigValueAttributeName; // Plugin configuration record value attribute name

        private string _LogEntityName; // Logging entity name
        private string _LogPrimaryAttributeName; // Logging entity primary attribute name
        private string _LogLevelAttributeName; // Logging entity level attribute name
        private string _LogMessageAttributeName; //Logging entity message attribute name

        public string ConfigEntityName { get => _ConfigEntityName; set => _ConfigEntityName = value; }
        public string ConfigPrimaryAttributeName { get => _ConfigPrimaryAttributeName; set => _ConfigPrimaryAttributeName = value; }
        public string ConfigValueAttributeName { get => _ConfigValueAttributeName; set => _ConfigValueAttributeName = value; }
        public string LogEntityName { get => _LogEntityName; set => _LogEntityName = value; }
        public string LogPrimaryAttributeName { get => _LogPrimaryAttributeName; set => _LogPrimaryAttributeName = value; }
        public string LogLevelAttributeName { get => _LogLevelAttributeName; set => _LogLevelAttributeName = value; }
        public string LogMessageAttributeName { get => _LogMessageAttributeName; set => _LogMessageAttributeName = value; }
    }
}
