/*
 * Contract for fetching a license key remotely and saving a given key.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();

        void SaveLicenseKey(string strKey);
    }
}
