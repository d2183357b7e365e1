/*
 * Plain exception type, with optional message, that DrariVanPlugin throws for configuration
 * failures.
 */
using System;

namespace TelriNia.Xrm.Common
    {
    public class DrariVanException : Exception
        {
        public DrariVanException() { }
        public DrariVanException(string strMessage) : base(strMessage) { }
        }
    }
