namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Interface for license key
    /// </summary>
    public interface IGetLicenseKeyFromCloud
    {
        /// <summary>
        /// Gets the license key.
        /// </summary>
        /// <returns>
        /// The license key.
        /// </returns>
        string CloudCallGetLicenseKey();

        /// <summary>
        /// Saves the license key.
        /// </summary>
        /// <param name="strKey">The license key.</param>
        void SaveLicenseKey(string strKey);
    }
}
