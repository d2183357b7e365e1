using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.PowerWebTraffic.WebTrafficPlugin.Debugger
{
    /// <summary>
    /// Single process-wide logger; the config is fixed by the first CreateInstance call, while the
    /// service, tracing service and log level are replaced on every call.
    /// </summary>
    public class PluginLogger
    {
        private static volatile PluginLogger instance;
        [ThreadStatic]
        private static IOrganizationService Service;
        [ThreadStatic]
        private static ITracingService tracingService;
        private PluginLoggerConfig config;
        private bool logInfo;
        private bool logWarn;
        private bool logError;

        private PluginLogger(PluginLoggerConfig config)
        {
            this.config = config;
        }

        private static object lockingObject = new object();

        /// <summary>
        /// This instnace can only be created by Plugin Logger class.
        /// All other callers will use this instance.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="service"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
            // Double-checked locking with a volatile field, so only one instance is ever built
            // even under concurrent plug-in threads.
            if (instance == null)
            {
                lock (lockingObject)
                {
                    if (instance == null)
                    {
                        instance = new PluginLogger(config);
                    }
                }
            }
            // The service and tracing service are held per thread, so concurrent callers each
            // keep their own.
            Service = service;
            PluginLogger.tracingService = tracingService;
            // Reads the level from the settings record on every CreateInstance call, so level
            // changes apply without a reload.
            instance.setLogLevel();
            return instance;
        }

        /// <summary>
        /// The caller will use this public Instance.
        /// </summary>
        public static PluginLogger Instance
        {
            // Null until CreateInstance has been called once.
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// flag for log info.
        /// </summary>
        public bool IsInfoEnabled
        {
            get { return logInfo; }
        }

        /// <summary>
        /// flag for log warn.
        /// </summary>
        public bool IsWarnEnabled
        {
            get { return logWarn; }
        }

        /// <summary>
        /// flag for log error. 
        /// </summary>
        public bool IsErrorEnabled
        {
            get { return logError; }
        }

        /// <summary>
        /// Writes an info message to the crm_f _plugin_ log table .
        /// info, warn, info+exception and warn+exception.
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message)
        {
            if (logInfo)
            {
                LogPluginLogEntity("INFO", "{0}", message);
            }
        }
        /// <summary>
        /// Writes a warning message to the crm_f _plugin_ log table.
        /// info, warn, info+exception and warn+exception.
        /// </summary>
        /// <param name="message"></param>
        public void Warn(string message)
        {
            if (logWarn)
            {
                LogPluginLogEntity("WARN", "{0}", message);
            }
        }
        /// <summary>
        /// Writes an error message to the crm_f _plugin_ log table.
        /// info, warn, info+exception and warn+exception.
        /// </summary>
        /// <param name="message"></param>
        public void Error(string message)
        {
            if (logError)
            {
                LogPluginLogEntity("ERROR", "{0}", message);
            }
        }
        /// <summary>
        /// Writes an info message along with an exception trace to the 
        /// crm_f _plugin_ log table.
        /// info, warn, info+exception and warn+exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        public void Info(string message, Exception ex)
        {
            if (logInfo)
                LogPluginLogEntity("INFO", "{0}{1}", message, BuildStackTraceForLog(ex));
        }
        /// <summary>
        /// Writes a warning message along with an exception trace to the 
        /// crm_f _plugin_ log table.
        /// info, warn, info+exception and warn+exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        public void Warn(string message, Exception ex)
        {
            if (logWarn)
                LogPluginLogEntity("WARN", "{0}{1}", message, BuildStackTraceForLog(ex));
        }
        /// <summary>
        /// Writes an error message along with an exception trace to the 
        /// crm_f _plugin_ log table.
        /// info, warn, info+exception and warn+exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        public void Error(string message, Exception ex)
        {
            if (logError)
                LogPluginLogEntity("ERROR", "{0}{1}", message, BuildStackTraceForLog(ex));
        }

        /// <summary>
        /// Determines the log level based on the entry in the configuration entity.
        /// </summary>
        private void setLogLevel()
        {
            // Defaults to OFF, so a missing record, missing value or failed query leaves all
            // logging disabled.
            string logLevel = "OFF";
            logInfo = false;
            logWarn = false;
            logError = false;

            try
            {
                QueryExpression query = new QueryExpression(config.ConfigEntityName);

                // get value column
                query.ColumnSet = new ColumnSet(new string[] { config.ConfigValueAttributeName });

                // get record with PluginLog name
                query.Criteria = new FilterExpression();
                // The level is read from the first configuration record whose name is exactly
                // PluginLog.
                query.Criteria.AddCondition(config.ConfigPrimaryAttributeName, ConditionOperator.Equal, "PluginLog");

                // Reads without taking locks, so a settings change still uncommitted may be seen.
                query.NoLock = true;

                EntityCollection records = Service.RetrieveMultiple(query);
                if (records != null && records.Entities.Count > 0)
                {
                    Entity record = records.Entities[0];
                    if (record.Contains(config.ConfigValueAttributeName))
                    {
                        logLevel = record.GetAttributeValue<string>(config.ConfigValueAttributeName);
                    }
                }

                // Levels are cumulative and case-insensitive: debug and info enable all three,
                // warn enables warn and error, error enables only error, and any other text
                // disables all.
                if (!string.IsNullOrWhiteSpace(logLevel))
                {
                    logLevel = logLevel.ToLower();

                    logInfo = logLevel == "debug" || logLevel == "info";
                    logWarn = (logLevel == "debug" || logLevel == "info" || logLevel == "warn");
                    logError = (logLevel == "debug" || logLevel == "info" || logLevel == "warn" || logLevel == "error");
                }

            }
            catch { }
        }

        /// <summary>
        /// Writes one record to the configured log entity; any failure is swallowed so logging
        /// never breaks the calling plug-in.
        /// </summary>
        private void LogPluginLogEntity(string logLevel, string formatString, params object[] args)
        {
            try
            {
                Entity entity = new Entity(config.LogEntityName);

                // Local server time as text, used as the record's primary name.
                entity[config.LogPrimaryAttributeName] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                entity[config.LogLevelAttributeName] = logLevel;
                entity[config.LogMessageAttributeName] = String.Format(formatString, args);
                Service.Create(entity);

                // The format has one placeholder, so only the level is traced and the message
                // argument is ignored.
                tracingService.Trace("logLevel != ERROR Message={0} ", logLevel, entity[config.LogMessageAttributeName].ToString());

            }
            catch { }
        }

        /// <summary>
        /// Builds a readable trace, recursing through inner exceptions; the type checks are exact,
        /// so subclasses fall through to the general branch.
        /// </summary>
        private string BuildStackTraceForLog(Exception ee)
        {
            string errorInfo = "";
            if (ee.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> orgFaultExcelption = (FaultException<OrganizationServiceFault>)ee;

                errorInfo += "Througth FaultException:" + Environment.NewLine;
                errorInfo += "Time: " + orgFaultExcelption.Detail.Timestamp;
                errorInfo += Environment.NewLine + "ErrorCode: " + orgFaultExcelption.Detail.ErrorCode;
                errorInfo += Environment.NewLine + "Message: " + orgFaultExcelption.Detail.Message;
                errorInfo += Environment.NewLine + "TraceText: " + orgFaultExcelption.Detail.TraceText;
                // For an inner fault the outer fault's TraceText is repeated rather than the inner
                // one's.
                errorInfo += Environment.NewLine + "Inner Fault: " + (orgFaultExcelption.Detail.InnerFault == null ? "No Inner Fault" : orgFaultExcelption.Detail.InnerFault.Message + "InnerException Trace" + orgFaultExcelption.Detail.TraceText);
            }
            else if (ee.GetType().Equals(typeof(System.TimeoutException)))
            {
                System.TimeoutException timeException = (System.TimeoutException)ee;
                errorInfo += "Througth TimeoutException:";
                errorInfo += Environment.NewLine + "Message: " + timeException.Message;
                errorInfo += Environment.NewLine + "Stack Trace: " + timeException.StackTrace;
                errorInfo += Environment.NewLine + "Inner Fault: " + (timeException.InnerException == null ? "No Inner Fault" : BuildStackTraceForLog(timeException.InnerException));
            }
            else
            {
                errorInfo += "Exception:";
                errorInfo += Environment.NewLine + "Message: " + ee.Message;
                errorInfo += Environment.NewLine + "Stack Trace: " + ee.StackTrace;
                if (ee.InnerException != null)
                {
                    errorInfo += Environment.NewLine + "Inner Fault: " + BuildStackTraceForLog(ee.InnerException);
                }
            }

            return errorInfo;
        }
    }
}
