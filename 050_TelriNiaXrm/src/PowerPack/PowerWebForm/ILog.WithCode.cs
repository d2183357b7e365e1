/*
 * Defines a logging contract with a numeric Code, per-level enabled flags, and Info, Warn and
 * Error methods that take a message alone or with an exception.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public interface ILog
    {
        int Code { get; }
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
