namespace TelriNia.PowerWebTraffic.Debugger
{
    /// <summary>
    /// Names of the settings and log tables and their columns; every value must be set before use,
    /// since the logger reads them without null checks.
    /// </summary>
    public class PluginLoggerConfig
    {
        /// <summary>
        /// 配置表名
        /// </summary>
        public string ConfigEntityName { get; set; }
        /// <summary>
        /// 名称 属性名
        /// </summary>
        public string ConfigPrimaryAttributeName { get; set; }
        /// <summary>
        /// 日志级别 属性名
        /// </summary>
        public string ConfigValueAttributeName { get; set; }
        /// <summary>
        /// 日志表名
        /// </summary>
        public string LogEntityName { get; set; }
        /// <summary>
        /// 日志编号 属性名
        /// </summary>
        public string LogPrimaryAttributeName { get; set; }
        /// <summary>
        /// 日志级别 属性名
        /// </summary>
        public string LogLevelAttributeName { get; set; }
        /// <summary>
        /// 日志消息 属性名
        /// </summary>
        public string LogMessageAttributeName { get; set; }
    }
}
