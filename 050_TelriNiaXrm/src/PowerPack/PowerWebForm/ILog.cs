using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Provides an abstraction for trace logging.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Find out if Info messages are enabled.
        /// </summary>
        bool IsInfoEnabled { get; }

        /// <summary>
        /// Find out if Warn messages are enabled.
        /// </summary>
        bool IsWarnEnabled { get; }

        /// <summary>
        /// Find out if Error messages are enabled.
        /// </summary>
        bool IsErrorEnabled { get; }

        void Info(string message);
        void Warn(string message);
        void Error(string message);

        void Info(string message, Exception ex);
        void Warn(string message, Exception ex);
        void Error(string message, Exception ex);
    }
}
