namespace TelriNia.Xrm.Common
{
    public class PluginLoggerConfig
    {
        public string ConfigEntityName { get; set; }
        public string ConfigPrimaryAttributeName { get; set; }
        public string ConfigValueAttributeName { get; set; }
        public string LogPluginName { get; set; }
        public string LogEntityName { get; set; }
        public string LogPrimaryAttributeName { get; set; }
        public string LogLevelAttributeName { get; set; }
        public string LogMessageAttributeName { get; set; }
    }
}
