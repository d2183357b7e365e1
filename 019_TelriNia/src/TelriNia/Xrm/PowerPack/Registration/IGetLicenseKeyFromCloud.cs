/*
 * Declares getting a license key through a cloud call and saving a given key.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();

        void SaveLicenseKey(string strKey);

    }
}
