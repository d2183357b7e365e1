/*
 * Carries the status message when registration confirmation fails.
 */
using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class NoCurrentRegistrationException : Exception
    {
        public NoCurrentRegistrationException(string strMessage) : base(strMessage)
        {}
    }
}
