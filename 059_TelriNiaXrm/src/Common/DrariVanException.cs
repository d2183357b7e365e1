/*
 * Exception the plugin throws for bad configuration, with an optional message.
 */
using System;

namespace TelriNia.Xrm.Common
{
    public class DrariVanException : Exception
    {
        public DrariVanException()
        {
        }

        public DrariVanException(string strMessage) : base (strMessage)
        {
        }
    }
}
