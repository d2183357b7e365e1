/*
 * Writes leveled log entries both as records in a configurable log entity and to the plug-in trace
 * log. CreateInstance builds a logger bound to the caller's organization and tracing services,
 * reads the level switch from a configuration record, and stores the logger as the shared
 * Instance. Info, Warn and Error check the cached level flags and pass enabled messages to
 * TraceEvent, which creates the log record and then traces it. The exception overloads first
 * flatten the exception chain into text. All entity and attribute names come from the single
 * PluginLoggerConfig captured by the first CreateInstance call.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace TelriNia.PowerWebTraffic.Debugger
{
    public class PluginLogger
    {
        /// <summary>
        /// Guards only the first-time creation in CreateInstance; later replacements of _instance
        /// happen outside the lock.
        /// </summary>
        private static object _syncRoot = new object();
        /// <summary>
        /// volatile so the unlocked null check in CreateInstance sees a fully constructed object;
        /// null until CreateInstance runs, then the most recently created logger.
        /// </summary>
        private static volatile PluginLogger _instance = null;

        /// <summary>
        /// Set by CreateInstance after construction; the config-only object built inside the lock
        /// never gets a service and only carries the config.
        /// </summary>
        private IOrganizationService service;
        private ITracingService tracingService;

        private PluginLoggerConfig config;

        /// <summary>
        /// The flags are false until InitSwitch sets them, and they stay false if the config record
        /// is missing, unreadable or holds an unknown value.
        /// </summary>
        private bool isInfoEnabled;
        private bool isWarnEnabled;
        private bool isErrorEnabled;

        private PluginLogger(PluginLoggerConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Only the first config is kept. Each call returns its own logger with the given service
        /// and tracing service and a freshly read switch; Instance returns the one created last.
        /// </summary>
        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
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

            // A new logger is built on every call, and it reuses the first stored config even when
            // a different config is passed now.
            PluginLogger logger = new PluginLogger(_instance.config);
            logger.service = service;
            logger.tracingService = tracingService;
            logger.InitSwitch();
            // Assigned without the lock, so concurrent callers each get their own logger, but
            // Instance ends up as whichever assignment ran last.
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
                this.TraceEvent("Info", message);
            }
        }

        public void Warn(string message)
        {
            if (isWarnEnabled)
            {
                this.TraceEvent("Warn", message);
            }
        }

        public void Error(string message)
        {
            if (isErrorEnabled)
            {
                this.TraceEvent("Error", message);
            }
        }

        /// <summary>
        /// ex must not be null: GetExceptionMessage dereferences it here, outside TraceEvent's try,
        /// so a null throws back to the caller.
        /// </summary>
        public void Info(string message, Exception ex)
        {
            if (isInfoEnabled)
            {
                this.TraceEvent("Info", "{0} - {1}", message, this.GetExceptionMessage(ex));
            }
        }

        public void Warn(string message, Exception ex)
        {
            if (isWarnEnabled)
            {
                this.TraceEvent("Warn", "{0} - {1}", message, this.GetExceptionMessage(ex));
            }
        }

        public void Error(string message, Exception ex)
        {
            if (isErrorEnabled)
            {
                this.TraceEvent("Error", "{0} - {1}", message, this.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Reads the first config record whose primary attribute equals "PluginLogger" and maps its
        /// value, ignoring case, to cumulative levels: "info" or "all" enables all three, "warn"
        /// enables Warn and Error, and "error" enables only Error.
        /// </summary>
        private void InitSwitch()
        {
            isInfoEnabled = false;
            isWarnEnabled = false;
            isErrorEnabled = false;

            // Any failure in the query is swallowed, so reading the switch never throws to the
            // calling plug-in; the flags then stay off.
            try
            {
                QueryExpression queryExpression = new QueryExpression(this.config.ConfigEntityName);
                queryExpression.ColumnSet = new ColumnSet(this.config.ConfigValueAttributeName);
                queryExpression.Criteria = new FilterExpression();
                queryExpression.Criteria.AddCondition(this.config.ConfigPrimaryAttributeName, ConditionOperator.Equal, "PluginLogger");
                queryExpression.NoLock = true;

                var ec = this.service.RetrieveMultiple(queryExpression);
                string switchValue = null;
                if (ec != null && ec.Entities.Count > 0)
                {
                    Entity entity = ec.Entities[0];
                    if (entity.Contains(this.config.ConfigValueAttributeName))
                    {
                        switchValue = entity.GetAttributeValue<string>(this.config.ConfigValueAttributeName);
                    }
                }

                if (!string.IsNullOrWhiteSpace(switchValue))
                {
                    switchValue = switchValue.ToLower();
                    isInfoEnabled = switchValue == "all" || switchValue == "info";
                    isWarnEnabled = switchValue == "all" || switchValue == "info" || switchValue == "warn";
                    isErrorEnabled = switchValue == "all" || switchValue == "info" || switchValue == "warn" || switchValue == "error";
                }
            }
            catch
            {
                // just ignore
            }
        }

        /// <summary>
        /// Traces only after Create succeeds; any exception, including a failed Create, silently
        /// drops the entry. For the one-argument overloads args is empty, so braces in the message
        /// that are not valid format items make string.Format throw, and the entry is lost.
        /// </summary>
        private void TraceEvent(string level, string message, params object[] args)
        {
            try
            {
                Entity entity = new Entity(this.config.LogEntityName);
                // hh is the 12-hour clock, so entries from morning and afternoon produce the same
                // hour digits; ffff adds ten-thousandths of a second.
                entity[this.config.LogPrimaryAttributeName] = DateTime.Now.ToString("yyyyMMddhhmmssffff");
                entity[this.config.LogLevelAttributeName] = level;
                entity[this.config.LogMessageAttributeName] = string.Format(message, args);
                this.service.Create(entity);

                tracingService.Trace("[{0}] {1}", level, ((string)entity[this.config.LogMessageAttributeName]));
            }
            catch
            {
                // just ignore
            }
        }

        /// <summary>
        /// Picks a branch by exact runtime type, so subclasses of these two exceptions take the
        /// general branch. The timeout and general branches recurse into inner exceptions and
        /// append one block for each level.
        /// </summary>
        private string GetExceptionMessage(Exception exception)
        {
            string message = "";
            if (exception.GetType().Equals(typeof(System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)))
            {
                var soapException = (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)exception;
                message += "The application terminated with an error.";
                message += "\r\nTimestamp: " + soapException.Detail.Timestamp;
                message += "\r\nCode: " + soapException.Detail.ErrorCode;
                message += "\r\nMessage: " + soapException.Detail.Message;
                message += "\r\nPlugin Trace: " + soapException.Detail.TraceText;
                // The inner fault adds only its Message, followed by the outer fault's TraceText a
                // second time.
                message += "\r\nInner Fault: " + (null == soapException.Detail.InnerFault ? "No Inner Fault" : soapException.Detail.InnerFault.Message + "\r\n\t" + soapException.Detail.TraceText);
            }
            else if (exception.GetType().Equals(typeof(System.TimeoutException)))
            {
                var Tex = (System.TimeoutException)exception;
                message += "The application terminated with an error.";
                message += "\r\nMessage: " + Tex.Message;
                message += "\r\nStack Trace: " + Tex.StackTrace;
                message += "\r\nInner Fault: " + (null == Tex.InnerException ? "No Inner Fault" : this.GetExceptionMessage(Tex.InnerException));
            }
            else
            {
                var generalException = exception;
                message += "The application terminated with an error.";
                message += "\r\nMessage: " + generalException.Message;
                message += "\r\nStack Trace: " + generalException.StackTrace;
                if (generalException.InnerException != null)
                {
                    message += "\r\n" + this.GetExceptionMessage(generalException.InnerException);
                }
            }

            return message;
        }
    }
}
