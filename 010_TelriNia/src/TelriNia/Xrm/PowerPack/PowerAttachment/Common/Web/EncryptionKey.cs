/*
 * Holds a public key's version, modulus and exponent as strings, in the shape GetKeyFromKeyVault
 * returns.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web
{
    public class EncryptionKey
    {
        public EncryptionKey()
        {
        }

        public string Version { get; set; }

        public string Modulus { get; set; }

        public string Exponent { get; set; }
    }
}
