/*
 * Wraps a TraceSource so plugin code can write Information, Warning and Error events through the
 * ILog interface. The constructor caches which levels the source's switch allows, and every write
 * method checks that cached flag before formatting anything, so a switch change takes effect only
 * after RefreshTraceProperties is called again. Each event carries the instance's hash code as its
 * id, which groups the lines one Logger writes. Its text is a local timestamp and the message
 * joined by vertical bars, with flattened exception text from Utility.GetExceptionMessage added in
 * the two-argument overloads.
 */
using System;
using System.Diagnostics;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Represents a message log that is running in a plugin execution context.
    /// 
    /// Create once per plugin execution and parameterize with type name of plugin.
    /// </summary>
    public class Logger : ILog
    {
        #region Members

        private bool m_InfoTrace;
        private bool m_WarnTrace;
        private bool m_ErrorTrace;
        /// <summary>
        /// Event id shared by all events of this instance, taken from its hash code, which need not
        /// be unique across instances.
        /// </summary>
        private int m_Code;
        protected TraceSource traceSource;

        // Empty constructor not allowed.
        private Logger()
        { }

        /// <summary>
        /// A TraceSource created by name takes its switch level and listeners from the
        /// application's configuration.
        /// </summary>
        public Logger(string source)
            : this(new TraceSource(source))
        { }

        public Logger(TraceSource traceSource)
        {
            this.traceSource = traceSource;
            m_Code = this.GetHashCode();
            this.RefreshTraceProperties();
        }

        #endregion

        #region Properties

        public int Code
        {
            get { return m_Code; }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Must run after traceSource is set; ShouldTrace is asked once per level here rather than
        /// on each write.
        /// </summary>
        public void RefreshTraceProperties()
        {
            m_InfoTrace = traceSource.Switch.ShouldTrace(TraceEventType.Information);
            m_WarnTrace = traceSource.Switch.ShouldTrace(TraceEventType.Warning);
            m_ErrorTrace = traceSource.Switch.ShouldTrace(TraceEventType.Error);
        }

        public bool IsInfoEnabled
        {
            get { return m_InfoTrace; }
        }

        public bool IsWarnEnabled
        {
            get { return m_WarnTrace; }
        }

        public bool IsErrorEnabled
        {
            get { return m_ErrorTrace; }
        }

        public void Info(string message)
        {
            if (m_InfoTrace)
                traceSource.TraceEvent(TraceEventType.Information, m_Code, "{0}|{1}", System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"), message);
        }

        public void Warn(string message)
        {
            if (m_WarnTrace)
                traceSource.TraceEvent(TraceEventType.Warning, m_Code, "{0}|{1}", System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"), message);
        }

        public void Error(string message)
        {
            if (m_ErrorTrace)
                traceSource.TraceEvent(TraceEventType.Error, m_Code, "{0}|{1}", System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"), message);
        }

        public void Info(string message, Exception ex)
        {
            // Example: message "save" with an exception gives text like "<timestamp>|save|<message
            // and stack of each exception in the chain>".
            if (m_InfoTrace)
                traceSource.TraceEvent(TraceEventType.Information, m_Code, "{0}|{1}|{2}", System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"), message, Utility.GetExceptionMessage(ex));
        }

        public void Warn(string message, Exception ex)
        {
            if (m_WarnTrace)
                traceSource.TraceEvent(TraceEventType.Warning, m_Code, "{0}|{1}|{2}", System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"), message, Utility.GetExceptionMessage(ex));
        }

        public void Error(string message, Exception ex)
        {
            if (m_ErrorTrace)
                traceSource.TraceEvent(TraceEventType.Error, m_Code, "{0}|{1}|{2}", System.DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff"), message, Utility.GetExceptionMessage(ex));
        }

        #endregion
    }
}
