/*
 * Contract to fetch a license key by cloud call and save a key string.
 */
namespace  TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();

        void SaveLicenseKey(string strKey);
    }
}
