/*
 * Names the entity and attributes PluginLogger uses: the Config names locate the row holding the
 * log level, and the Log names shape each written log record.
 */
namespace TelriNia.PowerWebTraffic.Debugger
{
    public class PluginLoggerConfig
    {
        public string ConfigEntityName { get; set; }
        public string ConfigPrimaryAttributeName { get; set; }
        public string ConfigValueAttributeName { get; set; }

        public string LogEntityName { get; set; }
        public string LogPrimaryAttributeName { get; set; }
        public string LogLevelAttributeName { get; set; }
        public string LogMessageAttributeName { get; set; }
    }
}
