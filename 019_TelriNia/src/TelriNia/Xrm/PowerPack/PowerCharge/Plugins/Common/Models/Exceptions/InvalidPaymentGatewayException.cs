/*
 * Exception for an invalid payment gateway, carrying a message and optionally the inner exception
 * that caused it.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.Common.Models.Exceptions
{
    public class InvalidPaymentGatewayException : Exception
    {
        public InvalidPaymentGatewayException(string message) : base(message) { }
        public InvalidPaymentGatewayException(string message, Exception inner) : base(message, inner) { }
    }
}
