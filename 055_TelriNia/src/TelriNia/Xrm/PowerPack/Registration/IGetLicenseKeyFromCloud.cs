/*
 * Contract for fetching a license key as a string and saving it.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
