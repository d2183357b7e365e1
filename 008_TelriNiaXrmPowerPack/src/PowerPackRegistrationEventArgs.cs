/*
 * Event data for a registration outcome, a success flag and a message, both set through the public
 * constructor and read-only after it.
 */
using System;

namespace TelriNia.Xrm.PowerPack
{
    public class PowerPackRegistrationEventArgs : EventArgs
    {
        /// <summary>
        /// Being private, this constructor means callers must supply both values.
        /// </summary>
        PowerPackRegistrationEventArgs() { }

        public PowerPackRegistrationEventArgs(bool success, string message)
        {
            this.Success = success;
            this.Message = message;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }
    }
}
