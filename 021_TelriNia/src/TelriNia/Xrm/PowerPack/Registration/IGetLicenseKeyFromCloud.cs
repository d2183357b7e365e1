namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// This interface has no ServiceContract attribute, so WCF does not expose it as a service.
    /// </summary>
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
