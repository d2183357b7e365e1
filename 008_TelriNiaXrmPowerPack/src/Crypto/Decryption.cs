using System;

namespace TelriNia.Xrm.PowerPack.Crypto
{
    /// <summary>
    /// Reads the licence the registration service issued (the licence record's value): serial (organization id), vendor
    /// (organization unique name) and expiry date. The licence key that decrypts it is not in the source, so no licence
    /// is ever read and the add-ons stay unregistered.
    /// </summary>
    public static class Decryption
    {
        public static void GetOutput(string response, out string serialNumber, out string vendor, out DateTime expirationDate)
        {
            throw new NotSupportedException("The licence key that decrypts the PowerPack licence is not in the source.");
        }
    }
}
