/*
 * Declares fetching a license key as a string and saving a given key.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
