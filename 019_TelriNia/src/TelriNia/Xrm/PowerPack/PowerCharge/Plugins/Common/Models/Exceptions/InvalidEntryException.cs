/*
 * Exception for an invalid entry, built from a message and optionally the inner exception it
 * wraps.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Models.Exceptions
{
    public class InvalidEntryException : Exception
    {
        public InvalidEntryException(string message) : base(message) { }
        public InvalidEntryException(string message, Exception inner) : base(message, inner) { }
    }
}
