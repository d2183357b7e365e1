/*
 * Declares a contract for fetching a license key through a cloud call and saving a key string.
 */
using System;
 using Org.BouncyCastle.Crypto;
 using Org.BouncyCastle.Crypto.Prng;

namespace TelriNia.Xrm.PowerPack.Registration
{
     public interface IGetLicenseKeyFromCloud
    {
        String CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
