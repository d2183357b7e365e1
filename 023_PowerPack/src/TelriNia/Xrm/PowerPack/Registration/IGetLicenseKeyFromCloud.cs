/*
 * Declares fetching a license key from the cloud and saving a given key.
 */
using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        String CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
