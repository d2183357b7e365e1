/*
 * Writes plug-in log entries as records of a configurable entity through the organization service,
 * and echoes each one to the tracing service. CreateInstance builds or reuses a shared logger
 * keyed by the config's log entity name, then hands each caller a copy bound to that caller's
 * services and a log level read from a configuration record. The Info, Warn and Error methods
 * check that level before WriteLog builds and creates the record, with any exception turned into
 * text by GenerateExceptionMessage. Failures while reading the level or writing a record are
 * caught inside those steps.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xrm.Sdk.Messages;
using System.ServiceModel;
using System.IO;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common
{
    public class PluginLogger
    {
        #region Singleton
        /// <summary>
        /// Volatile so that threads reading it without the lock see the latest assigned logger.
        /// </summary>
        private static volatile PluginLogger _Instance;
        private static object _SyncRoot = new object();

        /// <summary>
        /// The first call builds the instance, and so does a call whose config names another log
        /// entity (another add-on's plug-in in this assembly); otherwise the config is ignored.
        /// Every call gets its own copy of that logger with the current services and a freshly
        /// read log level; Instance returns the one created last.
        /// </summary>
        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
            // The outer check skips the lock on the usual path, where a logger for this log entity
            // already exists.
            if (_Instance == null || _Instance._Config.LogEntityName != config.LogEntityName)
            {
                // The second check inside the lock keeps two threads that both saw it from
                // each building an instance.
                lock (_SyncRoot)
                {
                    if (_Instance == null || _Instance._Config.LogEntityName != config.LogEntityName)
                        _Instance = new PluginLogger(config);
                }
            }
            // A copy, not a new logger, so the config's name is not suffixed again.
            PluginLogger logger = (PluginLogger)_Instance.MemberwiseClone();
            logger._OrgService = service;
            logger._TracingService = tracingService;
            // The level is read again on every call, so an edited configuration record takes
            // effect at the next CreateInstance without building a new logger.
            logger.InitializeLogLevelInfo();
            _Instance = logger;
            return logger;
        }

        /// <summary>
        /// Null until CreateInstance has run once. After that it is the copy from the most recent
        /// call, bound to whatever services that caller passed.
        /// </summary>
        public static PluginLogger Instance
        {
            get { return _Instance; }
        }
        #endregion

        #region Members
        private IOrganizationService _OrgService;
        private ITracingService _TracingService;
        private PluginLoggerConfig _Config;
        private bool _IsInfoEnabled = false;
        private bool _IsWarnEnabled = false;
        private bool _IsErrorEnabled = false;
        #endregion

        #region Public Methods/Properties
        public bool IsInfoEnabled {  get { return _IsInfoEnabled; } }

        public bool IsWarnEnabled { get { return _IsWarnEnabled; } }

        public bool IsErrorEnabled { get { return _IsErrorEnabled; } }

        /// <summary>
        /// Each level method does nothing when its flag is off, so no record is created and nothing
        /// is formatted.
        /// </summary>
        public void Info(string message)
        {
            if (_IsInfoEnabled)
                WriteLog("Info", "{0}", message);
        }

        public void Warn(string message)
        {
            if (_IsWarnEnabled)
               WriteLog("Warn", "{0}", message);
        }

        public void Error(string message)
        {
            if (_IsErrorEnabled)
                WriteLog("Error", "{0}", message);
        }

        /// <summary>
        /// The exception is turned into text only when the level is on, and it is appended after
        /// the message on a new line.
        /// </summary>
        public void Info(string message, Exception ex)
        {
            if (_IsInfoEnabled)
                WriteLog("Info", "{0}\n{1}", message, GenerateExceptionMessage(ex));
        }

        public void Warn(string message, Exception ex)
        {
            if (_IsWarnEnabled)
                 WriteLog("Warn", "{0}\n{1}", message, GenerateExceptionMessage(ex));
        }

        public void Error(string message, Exception ex)
        {
            if (_IsErrorEnabled)
                WriteLog("Error", "{0}\n{1}", message, GenerateExceptionMessage(ex));
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Changes the passed config object itself. A blank name becomes empty, and any other name
        /// gets " - " appended, so "Sync" becomes "Sync - ". That value then prefixes each log
        /// record's primary value.
        /// </summary>
        private PluginLogger(PluginLoggerConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.LogPluginName))
                config.LogPluginName = "";
            else
                config.LogPluginName += " - ";

            _Config = config;
        }

        private void InitializeLogLevelInfo()
        {
            // The flags are reset first, so a failed or empty lookup leaves every level off
            // instead of keeping the values copied from the shared instance.
            _IsInfoEnabled = false;
            _IsWarnEnabled = false;
            _IsErrorEnabled = false;

            try
            {
                // Looks up configuration records whose primary attribute equals "LogLevel" and
                // fetches only the value column. If several match, only the first one returned is
                // used.
                QueryByAttribute configQuery = new QueryByAttribute(_Config.ConfigEntityName);
                configQuery.ColumnSet = new ColumnSet(_Config.ConfigValueAttributeName);
                configQuery.AddAttributeValue(_Config.ConfigPrimaryAttributeName, "LogLevel");
                EntityCollection ec = _OrgService.RetrieveMultiple(configQuery);

                string logLevel = null;
                if (ec != null && ec.Entities.Count > 0)
                {
                    var record = ec.Entities[0];
                    if (record.Contains(_Config.ConfigValueAttributeName))
                    {
                        logLevel = record.GetAttributeValue<string>(_Config.ConfigValueAttributeName);
                    }
                }
                // The levels nest and the comparison ignores case. "Warn" turns on warn and error,
                // "error" turns on error only, and "info" or "all" turns on all three. Any other
                // text, such as "debug", leaves all three off.
                if (!string.IsNullOrWhiteSpace(logLevel))
                {
                    logLevel = logLevel.ToLower();
                    _IsInfoEnabled = logLevel == "info" || logLevel == "all";
                    _IsWarnEnabled = logLevel == "info" || logLevel == "all" || logLevel == "warn";
                    _IsErrorEnabled = logLevel == "info" || logLevel == "all" || logLevel == "warn" || logLevel == "error";
                }
            }
            catch { }
        }

        private void WriteLog(string logLevel, string messageFormat, params object[] args)
        {
            try
            {
                Entity log = new Entity(_Config.LogEntityName);
                // The suffix is local time down to milliseconds as 17 digits, so one plug-in's
                // records sort by time on this value.
                log[_Config.LogPrimaryAttributeName] = _Config.LogPluginName + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                log[_Config.LogLevelAttributeName] = logLevel;
                // Every overload passes its message as an argument, so braces in it are kept.
                log[_Config.LogMessageAttributeName] = string.Format(messageFormat, args);

                // The trace runs only after Create succeeds. If Create throws, the catch skips the
                // trace as well.
                _OrgService.Create(log);
                _TracingService.Trace("Level : {0}, Message : {1}", logLevel, log[_Config.LogMessageAttributeName].ToString());
            }
            catch { }
        }

        /// <summary>
        /// Picks a branch by exact runtime type, so a class derived from TimeoutException goes to
        /// the general branch. The last two branches call this method again on any inner exception,
        /// nesting further "Unexpected Exception" blocks. The fault branch reports only the inner
        /// fault's message.
        /// </summary>
        private string GenerateExceptionMessage(Exception ex)
        {
            string message = "";
            if (ex.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                var fault = (FaultException<OrganizationServiceFault>)ex;
                message += "Unexpected Exception";
                message += "\nTimestamp: " + fault.Detail.Timestamp;
                message += "\nFault Code: " + fault.Detail.ErrorCode;
                message += "\nMessage: " + fault.Detail.Message;
                message += "\nTrace: " + fault.Detail.TraceText;
                message += "\nInner Fault: " + (null == fault.Detail.InnerFault ? "No Inner Fault" : fault.Detail.InnerFault.Message + "\nTrace: " + fault.Detail.TraceText);
            }
            else if (ex.GetType().Equals(typeof(TimeoutException)))
            {
                var timeout = (TimeoutException)ex;
                message += "Unexpected Exception";
                message += "\nMessage: " + timeout.Message;
                message += "\nStack Trace: " + timeout.StackTrace;
                message += "\nInner Fault: " + (null == timeout.InnerException ? "No Inner Fault" : GenerateExceptionMessage(timeout.InnerException));
            }
            else
            {
                message += "Unexpected Exception";
                message += "\nMessage: " + ex.Message;
                message += "\nStack Trace: " + ex.StackTrace;
                if (ex.InnerException != null)
                {
                    message += "\nInner Exception Message: " + GenerateExceptionMessage(ex.InnerException);
                }
            }
            return message;
        }
        #endregion
    }

    /// <summary>
    /// Declares the same three level properties and six logging methods that PluginLogger exposes
    /// publicly.
    /// </summary>
    public interface ILog
    {
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }

        void Info(string message);
        void Warn(string message);
        void Error(string message);

        void Info(string message, Exception ex);
        void Warn(string message, Exception ex);
        void Error(string message, Exception ex);
    }
}
