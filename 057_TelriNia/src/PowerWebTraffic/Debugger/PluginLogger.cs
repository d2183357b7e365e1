/*
 * Logs plugin messages by creating a record in a configurable log entity and echoing the same text
 * to the tracing service. CreateInstance binds a logger to the caller's organization and tracing
 * services, then reads the level switch from a configuration entity row named "PluginLogger". The
 * level cascades: "all" or "info" turns on all three levels, "warn" turns on Warn and Error, and
 * "error" turns on Error only. PluginLoggerConfig supplies every entity and attribute name used.
 * Errors while reading the configuration or writing a log record are swallowed.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;


namespace TelriNia.PowerWebTraffic.Debugger
{
    /// <summary>
    /// 插件Logger
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// Lock object that guards only the first creation of the shared instance.
        /// </summary>
        private static object _syncRoot = new object();

        /// <summary>
        /// Volatile, so the unlocked null check reads the most recent assignment made by another
        /// thread.
        /// </summary>
        private volatile static PluginLogger _instance;
        private IOrganizationService service;
        private ITracingService tracingService;
        private PluginLoggerConfig config;

        private bool isInfoEnabled;
        private bool isWarnEnabled;
        private bool isErrorEnabled;

        #region Constructor
        /// <summary>
        /// 初始化实例
        /// </summary>
        /// <param name="config">配置参数</param>
        private PluginLogger(PluginLoggerConfig config)
        {
            this.config = config;
        }
        /// <summary>
        /// 创建单件实例
        /// </summary>
        /// <param name="service">Organization Service</param>
        /// <param name="tracingService">Tracing Service</param>
        /// <param name="config">配置参数</param>
        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        // The config given on this first call is kept. Later calls copy
                        // _instance.config and ignore their own config argument, so a second call
                        // with different entity names still logs with the first call's names.
                        _instance = new PluginLogger(config);
                    }
                }
            }

            // Each call gets its own logger holding that caller's service, tracing service and
            // switches; Instance returns the most recently created one.
            var logger = new PluginLogger(_instance.config);
            logger.service = service;
            logger.tracingService = tracingService;
            // Must run after service is assigned, because InitSwitch queries through it.
            logger.InitSwitch();
            _instance = logger;

            return logger;
        }
        /// <summary>
        /// 单件实例
        /// </summary>
        public static PluginLogger Instance
        {
            get
            {
                // Null until CreateInstance has been called at least once.
                return _instance;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// 是否允许Info级别Log
        /// </summary>
        public bool IsInfoEnabled
        {
            get
            {
                return isInfoEnabled;
            }
        }
        /// <summary>
        /// 是否允许Warn级别Log
        /// </summary>
        public bool IsWarnEnabled
        {
            get
            {
                return isWarnEnabled;
            }
        }
        /// <summary>
        /// 是否允许Error级别Log
        /// </summary>
        public bool IsErrorEnabled
        {
            get
            {
                return isErrorEnabled;
            }
        }

        /// <summary>
        /// Info Log
        /// </summary>
        /// <param name="message">Message</param>
        public void Info(string message)
        {
            if (isInfoEnabled)
            {
                TraceEvent("Info", message);
            }
        }
        /// <summary>
        /// Warn Log
        /// </summary>
        /// <param name="message">Message</param>
        public void Warn(string message)
        {
            if (isWarnEnabled)
            {
                TraceEvent("Warn", message);
            }
        }
        /// <summary>
        /// Error Log
        /// </summary>
        /// <param name="message">Message</param>
        public void Error(string message)
        {
            if (isErrorEnabled)
            {
                TraceEvent("Error", message);
            }
        }
        /// <summary>
        /// Info Log
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="ex">Exception</param>
        public void Info(string message, Exception ex)
        {
            if (isInfoEnabled)
            {
                // The message goes in as a format argument rather than as the format string, so
                // any braces in it are written unchanged.
                TraceEvent("Info", "{0} - {1}", message, GetExceptionMessage(ex));
            }
        }
        /// <summary>
        /// Warn Log
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="ex">Exception</param>
        public void Warn(string message, Exception ex)
        {
            if (isWarnEnabled)
            {
                TraceEvent("Warn", "{0} - {1}", message, GetExceptionMessage(ex));
            }
        }
        /// <summary>
        /// Error Log
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="ex">Exception</param>
        public void Error(string message, Exception ex)
        {
            if (isErrorEnabled)
            {
                TraceEvent("Error", "{0} - {1}", message, GetExceptionMessage(ex));
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// 从配置中初始化Log 级别
        /// </summary>
        private void InitSwitch()
        {
            // Levels start off, so a failed query, a missing row or a missing attribute leaves all
            // logging disabled.
            isInfoEnabled = false;
            isWarnEnabled = false;
            isErrorEnabled = false;

            // Any exception from the query is caught below, and the switches stay at their off
            // defaults.
            try
            {
                var query = new QueryExpression(config.ConfigEntityName);
                query.ColumnSet = new ColumnSet(config.ConfigValueAttributeName);
                query.Criteria = new FilterExpression();
                // The configuration row is found by an exact match on its primary attribute
                // against the fixed name "PluginLogger".
                query.Criteria.AddCondition(config.ConfigPrimaryAttributeName, ConditionOperator.Equal, "PluginLogger");
                // NoLock reads the configuration without taking shared locks.
                query.NoLock = true;

                var entityCollection = service.RetrieveMultiple(query);
                var configValue = default(string);
                if (entityCollection != null && entityCollection.Entities.Count > 0)
                {
                    // Only the first returned row is used when several rows match.
                    var entity = entityCollection.Entities[0];
                    if (entity.Contains(config.ConfigValueAttributeName))
                    {
                        configValue = entity.GetAttributeValue<string>(config.ConfigValueAttributeName);
                    }
                }
                // An empty or whitespace value keeps every level off. So does an unrecognised
                // value such as "debug", because none of the comparisons below match it.
                if (!string.IsNullOrWhiteSpace(configValue))
                {
                    // Lowercasing makes the match case-insensitive, so "WARN" behaves like "warn".
                    configValue = configValue.ToLower();
                    isInfoEnabled = configValue == "all" || configValue == "info";
                    isWarnEnabled = configValue == "all" || configValue == "info" || configValue == "warn";
                    // For example, "warn" gives Info false, Warn true and Error true, while
                    // "error" enables Error alone.
                    isErrorEnabled = configValue == "all" || configValue == "info" || configValue == "warn" || configValue == "error";
                }
            }
            catch { }
        }
        /// <summary>
        /// 追踪事件
        /// </summary>
        /// <param name="level">Log级别</param>
        /// <param name="message">Log消息</param>
        /// <param name="args">参数</param>
        private void TraceEvent(string level, string message, params object[] args)
        {
            try
            {
                var entity = new Entity(config.LogEntityName);
                // The primary value is the local time down to ten-thousandths of a second. Two
                // entries written within the same 0.1 ms get the same value.
                entity[config.LogPrimaryAttributeName] = DateTime.Now.ToString("yyyyMMddHHmmssffff");
                entity[config.LogLevelAttributeName] = level;
                // The format string and args are combined here. A format error is caught below and
                // the entry is dropped.
                entity[config.LogMessageAttributeName] = string.Format(message, args);
                // The record is created before tracing. If Create throws, the catch skips the
                // trace line as well.
                service.Create(entity);
                tracingService.Trace("[{0}] {1}", level, entity[config.LogMessageAttributeName].ToString());
            }
            catch { }
        }
        /// <summary>
        /// Exception 转 string
        /// </summary>
        /// <param name="exception">Exception</param>
        /// <returns>Message</returns>
        private string GetExceptionMessage(Exception exception)
        {
            string innerMessage = "";

            // This is an exact type comparison, so subclasses of these exception types fall
            // through to the general branch.
            if (exception.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> ofe = (FaultException<OrganizationServiceFault>)(exception);
                innerMessage += "The application terminated with an error.";
                innerMessage += "\r\nTimestamp: " + ofe.Detail.Timestamp;
                innerMessage += "\r\nCode: " + ofe.Detail.ErrorCode;
                innerMessage += "\r\nMessage: " + ofe.Detail.Message;
                innerMessage += "\r\nPlugin Trace: " + ofe.Detail.TraceText;
                // When an inner fault exists, this prints its message followed by the outer
                // fault's TraceText, not the inner fault's own text.
                innerMessage += "\r\nInner Fault: " +
                    (null == ofe.Detail.InnerFault ? "No Inner Fault" : ofe.Detail.InnerFault.Message + "\r\n\t" + ofe.Detail.TraceText);
            }
            else if (exception.GetType().Equals(typeof(TimeoutException)))
            {
                TimeoutException ex = (TimeoutException)(exception);
                innerMessage += "The application terminated with an error.";
                innerMessage += "\r\nMessage: " + ex.Message;
                innerMessage += "\r\nStack Trace: " + ex.StackTrace;
                innerMessage += "\r\nInner Fault: " +
                    (null == ex.InnerException ? "No Inner Fault" : GetExceptionMessage(ex.InnerException));
            }
            else
            {
                Exception ex = (exception);
                innerMessage += "The application terminated with an error.";
                innerMessage += "\r\nMessage: " + ex.Message;
                innerMessage += "\r\nStack Trace: " + ex.StackTrace;
                if (ex.InnerException != null)
                {
                    // Each inner exception adds its own header, message and stack trace block, so
                    // a chain three levels deep produces three blocks.
                    innerMessage += "\r\n" + GetExceptionMessage(ex.InnerException);
                }
            }

            // The result is passed as a format argument by the callers, so the braces that stack
            // traces can contain do not break formatting.
            return innerMessage;
        }
        #endregion
    }
}
