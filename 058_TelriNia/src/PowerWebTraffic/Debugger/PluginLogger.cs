/*
 * Writes plugin log entries to a configured log entity and to the tracing service, filtered by a
 * level read from a configuration record. CreateInstance builds a new logger on each call,
 * attaches the caller's organization and tracing services, reads the level flags through
 * InitSwitch, and publishes the logger as Instance. Info, Warn and Error each check their own flag
 * and pass the text to TraceEvent, which creates a log record and then traces the same text. The
 * exception overloads first turn the exception chain into text with GetExceptionMessage. Failures
 * while reading the level or writing a log are caught and dropped.
 */
using Microsoft.Xrm.Sdk.Query;
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace TelriNia.PowerWebTraffic.Debugger
{
    /// <summary>
    /// Every CreateInstance call returns its own logger with the caller's service and tracing
    /// service and a freshly read level switch; Instance returns the one created last.
    /// </summary>
    public class PluginLogger
    {
        private static object _syncRoot = new object();
        private static volatile PluginLogger _instance;
        private IOrganizationService service;
        private ITracingService tracingService;

        private PluginLoggerConfig config;
        private bool isInfoEnabled = false;
        private bool isWarnEnabled = false;
        private bool isErrorEnabled = false;

        private PluginLogger(PluginLoggerConfig config)
        {
            this.config = config;
        }

        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
            // The double-checked lock only guards the first creation; every later call replaces
            // _instance without taking the lock.
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new PluginLogger(config);
                    }
                }
            }

            // Once _instance exists, the config argument is ignored: each new logger copies the
            // config of the previous one, so the config from the first call carries forward to all
            // later loggers.
            PluginLogger logger = new PluginLogger(_instance.config);
            logger.service = service;
            logger.tracingService = tracingService;
            logger.InitSwitch();
            _instance = logger;

            return logger;
        }

        public static PluginLogger Instance
        {
            get
            {
                return _instance;
            }

        }

        public bool IsInfoEnabled
        {
            get
            {
                return isInfoEnabled;
            }
        }

        public bool IsWarnEnabled
        {
            get
            {
                return isWarnEnabled;
            }
        }

        public bool IsErrorEnabled
        {
            get
            {
                return isErrorEnabled;
            }
        }

        public void Info(string message)
        {
            if (isInfoEnabled)
            {
                TraceEvent("Info", message);
            }
        }

        public void Warn(string message)
        {
            if (isWarnEnabled)
            {
                TraceEvent("Warn", message);
            }
        }

        public void Error(string message)
        {
            if (isErrorEnabled)
            {
                TraceEvent("Error", message);
            }
        }


        public void Info(string message, Exception ex)
        {
            if (isInfoEnabled)
            {
                TraceEvent("Info", "{0} - {1}", message, GetExceptionMessage(ex));
            }
        }

        public void Warn(string message, Exception ex)
        {
            if (isWarnEnabled)
            {
                TraceEvent("Warn", "{0} - {1}", message, GetExceptionMessage(ex));
            }
        }

        public void Error(string message, Exception ex)
        {
            if (isErrorEnabled)
            {
                TraceEvent("Error", "{0} - {1}", message, GetExceptionMessage(ex));
            }
        }

        private void InitSwitch()
        {
            // Clearing the flags first means that a failed query or a missing value leaves all
            // levels off.
            isInfoEnabled = false;
            isWarnEnabled = false;
            isErrorEnabled = false;
            try
            {
                QueryExpression query = new QueryExpression(config.ConfigEntityName);
                query.ColumnSet = new ColumnSet(config.ConfigValueAttributeName);
                query.Criteria = new FilterExpression();
                // Looks up the configuration row whose primary attribute equals "PluginLogger";
                // when several rows match, only the first returned row is used.
                query.Criteria.AddCondition(config.ConfigPrimaryAttributeName, ConditionOperator.Equal, "PluginLogger");
                query.NoLock = true;
                EntityCollection configCollection = service.RetrieveMultiple(query);
                String configValue = null;
                if (configCollection != null && configCollection.Entities.Count > 0) 
                {
                    Entity entity = configCollection.Entities[0];
                    if (entity.Contains(config.ConfigValueAttributeName) )
                    {
                        configValue = entity.GetAttributeValue<String>(config.ConfigValueAttributeName);
                    }
                }
                if ( !String.IsNullOrWhiteSpace( configValue ) ) 
                {
                    configValue = configValue.ToLower();
                    // Levels nest downward. "all" and "info" turn on info, warn and error; "warn"
                    // turns on warn and error; "error" turns on error only; any other text leaves
                    // all three off. For example, "WARN" is lowered to "warn", giving info false,
                    // warn true and error true.
                    this.isInfoEnabled = configValue == "all" || configValue == "info";
                    this.isWarnEnabled = configValue == "all" || configValue == "info" || configValue == "warn";
                    this.isErrorEnabled = configValue == "all" || configValue == "info" || configValue == "warn" || configValue == "error";
                }
            }
            catch
            {
            }
        }

        private void TraceEvent(String level, String message, params object[] args)
        {
            try
            {
                Entity log = new Entity(config.LogEntityName);
                // The primary name is the local time formatted to ten-thousandths of a second,
                // which gives an 18-digit string.
                log[config.LogPrimaryAttributeName] = DateTime.Now.ToString("yyyyMMddHHmmssffff");
                log[config.LogLevelAttributeName] = level;
                // The exception overloads pass "{0} - {1}" with the message and the formatted
                // exception; the plain overloads pass no arguments.
                log[config.LogMessageAttributeName] = String.Format(message, args);

                // The trace is written only after Create succeeds. If Create throws, the catch
                // also skips the trace.
                service.Create(log);
                tracingService.Trace("[{0}] {1}", level, log[config.LogMessageAttributeName].ToString());
            }
            catch
            {
            }
        }

        private string GetExceptionMessage(Exception exception)
        {
            string strResult = "";
            // The check uses an exact type match, so subclasses of these exception types fall
            // through to the general branch.
            if (exception.GetType().Equals(typeof(System.ServiceModel.FaultException<OrganizationServiceFault>)))
            {
                System.ServiceModel.FaultException<OrganizationServiceFault> oe = (System.ServiceModel.FaultException<OrganizationServiceFault>)exception;
                strResult += "The application terminated with an error.";
                strResult += "\r\nTimestamp: " + oe.Detail.Timestamp;
                strResult += "\r\nCode: " + oe.Detail.ErrorCode;
                strResult += "\r\nMessage: " + oe.Detail.Message;
                strResult += "\r\nPlugin Trace: " + oe.Detail.TraceText;
                // When an inner fault exists, its message is followed by the outer detail's
                // TraceText a second time.
                strResult += "\r\nInner Fault: " + (null == oe.Detail.InnerFault ? "No Inner Fault" : oe.Detail.InnerFault.Message + "\r\n\t" + oe.Detail.TraceText);
            }
            else if (exception.GetType().Equals(typeof(System.TimeoutException)))
            {
                System.TimeoutException oe = (System.TimeoutException)exception;
                strResult += "The application terminated with an error.";
                strResult += "\r\nMessage: " + oe.Message;
                strResult += "\r\nStack Trace: " + oe.StackTrace;
                // The inner exception is formatted by the same method, so the whole chain is
                // nested under "Inner Fault:".
                strResult += "\r\nInner Fault: " + (null == oe.InnerException ? "No Inner Fault" : GetExceptionMessage(oe.InnerException));
            }
            else
            {
                Exception ex = (Exception)exception;
                strResult += "The application terminated with an error.";
                strResult += "\r\nMessage: " + ex.Message;
                strResult += "\r\nStack Trace: " + ex.StackTrace;

                if (null != ex.InnerException)
                {
                    // The general branch recurses on each inner exception and appends its block
                    // after a line break, until InnerException is null.
                    strResult += "\r\n" + GetExceptionMessage(ex.InnerException);
                }
            }
            return strResult;
        }
    }
}
