using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginSupport;

namespace TelriNia.PowerWebTraffic.Debugger
{
    /// <summary>
    /// Plugin Logger for writing log entries
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// One logger per thread, so concurrent plug-in executions in the process do not share
        /// service, tracer or levels.
        /// </summary>
        [ThreadStatic]
        private static PluginLogger _instance;
        private IOrganizationService _service;
        private ITracingService _tracer;
        private PluginLoggerConfig _config;

        private bool _infoEnabled;
        private bool _warnEnabled;
        private bool _errorEnabled;

        /// <summary>
        /// The config given on first creation is kept; configs passed to later CreateInstance calls
        /// on the same thread are ignored.
        /// </summary>
        private PluginLogger(PluginLoggerConfig config)
        {
            _config = config;
        }

        private static object syncRoot = new object();

        /// <summary>
        /// Get instance and set additional dependancies
        /// </summary>
        /// <param name="service"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
            // Double-checked locking, so the lock is taken only while no instance exists.
            if (_instance == null)
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                        _instance = new PluginLogger(config);
                }
            }   

            // Service, tracer and levels are replaced on every call on this thread's instance.
            _instance._service = service;
            _instance._tracer = tracingService;
            _instance.ReadConfigSetting();

            return _instance;
        }

        /// <summary>
        /// get an instance of the logger
        /// </summary>
        /// <returns></returns>
        public static PluginLogger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// true if info logging is set
        /// </summary>
        public bool IsInfoEnabled
        {
            get { return _infoEnabled; }
        }

        /// <summary>
        /// true if warn logging is set
        /// </summary>
        public bool IsWarnEnabled
        {
            get { return _warnEnabled; }
        }

        /// <summary>
        /// true if error logging is set
        /// </summary>
        public bool IsErrorEnabled
        {
            get { return _errorEnabled; }
        }

        /// <summary>
        /// Read the provided configuration from the database.
        /// </summary>
        private void ReadConfigSetting()
        {
            // Everything starts disabled, so a missing row, an empty value or a failed query turns
            // all logging off.
            _infoEnabled = false;
            _warnEnabled = false;
            _errorEnabled = false;

            try
            {
                QueryExpression query = new QueryExpression(_config.ConfigEntityName);
                query.ColumnSet = new ColumnSet(_config.ConfigValueAttributeName);
                query.Criteria = new FilterExpression();
                
                // Only the first matching config row is read; extra rows with the same key are
                // ignored.
                query.Criteria.AddCondition(_config.ConfigPrimaryAttributeName, ConditionOperator.Equal, StringTable.GetString(1934));
                query.NoLock = true;

                EntityCollection c = _service.RetrieveMultiple(query);

                string v = null;
                if (c != null && c.Entities.Count > 0)
                {
                    Entity e = c.Entities[0];
                    if (e.Contains(_config.ConfigValueAttributeName))
                    {
                        v = e.GetAttributeValue<string>(_config.ConfigValueAttributeName);
                    }
                }

                if (!string.IsNullOrWhiteSpace(v))
                {
                    // Matching ignores case, since the stored value is lowered before comparison.
                    v = v.ToLower();
                    // The levels nest: a value that enables info also enables warn and error, and
                    // a warn value also enables error.
                    _infoEnabled = v == StringTable.GetString(1959) || v == StringTable.GetString(1966);
                    _warnEnabled = v == StringTable.GetString(1959) || v == StringTable.GetString(1966) || v == StringTable.GetString(1975);
                    _errorEnabled = v == StringTable.GetString(1959) || v == StringTable.GetString(1966) || v == StringTable.GetString(1975) || v == StringTable.GetString(1984);
                }
            }
            catch
            {
                //At least not break something
            }
        }

        /// <summary>
        /// write info log if info logging is set
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message)
        {
            if (_infoEnabled)
            {
                this.WriteMessage(StringTable.GetString(1886), message);
            }
        }
        /// <summary>
        /// write warn log if warn logging is set
        /// </summary>
        /// <param name="message"></param>
        public void Warn(string message)
        {
            if (_warnEnabled)
            {
                this.WriteMessage(StringTable.GetString(1895), message);
            }
        }
        /// <summary>
        /// write error log if error logging is set
        /// </summary>
        /// <param name="message"></param>
        public void Error(string message)
        {
            if (_errorEnabled)
            {
                this.WriteMessage(StringTable.GetString(1904), message);
            }
        }

        /// <summary>
        /// write info log if info logging is set
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message, Exception ex)
        {
            if (_infoEnabled)
            {
                this.WriteMessage(StringTable.GetString(1886), StringTable.GetString(1915), message, this.GetExceptionDetails(ex));
            }
        }
        /// <summary>
        /// write warn log if warn logging is set
        /// </summary>
        /// <param name="message"></param>
        public void Warn(string message, Exception ex)
        {
            if (_warnEnabled)
            {
                this.WriteMessage(StringTable.GetString(1895), StringTable.GetString(1915), message, this.GetExceptionDetails(ex));
            }
        }
        /// <summary>
        /// write error log if error logging is set
        /// </summary>
        /// <param name="message"></param>
        public void Error(string message, Exception ex)
        {
            if (_errorEnabled)
            {
                this.WriteMessage(StringTable.GetString(1904), StringTable.GetString(1915), message, this.GetExceptionDetails(ex));
            }
        }

        // Write the audit entry out.
        private void WriteMessage(string level, string message, params object[] args)
        {
            try
            {
                Entity log = new Entity(_config.LogEntityName);
                log[_config.LogPrimaryAttributeName] = DateTime.Now.ToString(StringTable.GetString(1995));
                log[_config.LogLevelAttributeName] = level;
                // The message is a format string; braces in raw text without matching args throw
                // inside this try and the entry is dropped.
                log[_config.LogMessageAttributeName] = string.Format(message, args);

                Guid id = _service.Create(log);
                _tracer.Trace(StringTable.GetString(2032), level, log[_config.LogMessageAttributeName].ToString());
            }
            catch (Exception ex)
            {
                //at least not break something
            }
        }

        private string GetExceptionDetails(Exception oEx)
        {
            string msg = "";

            // Exact type match, so subclasses of these exceptions take the general branch.
            if (oEx.GetType().Equals(typeof(System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)))
            {
                System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex = (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)oEx;
                msg += StringTable.GetString(2051);
                msg += StringTable.GetString(2134) + ex.Detail.Timestamp;
                msg += StringTable.GetString(2161) + ex.Detail.ErrorCode;
                msg += StringTable.GetString(2178) + ex.Detail.Message;
                msg += StringTable.GetString(2201) + ex.Detail.TraceText;
                // Without an inner fault a fixed text is used; with one, only its message is added
                // and not its details.
                msg += StringTable.GetString(2234) + (null == ex.Detail.InnerFault ? StringTable.GetString(2272) : ex.Detail.InnerFault.Message + StringTable.GetString(2265) + ex.Detail.TraceText);
            }
            else if (oEx.GetType().Equals(typeof(System.TimeoutException)))
            {
                System.TimeoutException ex = (System.TimeoutException)oEx;
                msg += StringTable.GetString(2051);
                msg += StringTable.GetString(2178) + ex.Message;
                msg += StringTable.GetString(2301) + ex.StackTrace;
                msg += StringTable.GetString(2234) + (null == ex.InnerException ? StringTable.GetString(2272) : GetExceptionDetails(ex.InnerException));
            }
            else
            {
                System.Exception ex = oEx;
                msg += StringTable.GetString(2051);
                msg += StringTable.GetString(2178) + ex.Message;
                msg += StringTable.GetString(2301) + ex.StackTrace;
                if (ex.InnerException != null)
                {
                    // Inner exceptions are walked recursively, so the whole chain ends up in a
                    // single message.
                    msg += StringTable.GetString(2332) + GetExceptionDetails(ex.InnerException);
                }
            }

            return msg;
        }

    }
}
