/*
 * Contract for fetching a license key as a string and storing it.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
