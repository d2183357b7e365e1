namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    using TelriNia.Xrm.PowerPack.Registration;

    /// <summary>
    /// Holds the add-on's feature code and where its licence is stored, as one fixed configuration
    /// shared by every caller.
    /// </summary>
    public static class AddOnInfo
    {
        public static string FeatureCode
        {
            get
            {
                return "PowerMap";
            }
        }

        /// <summary>
        /// The licence row is the "new_license" record whose licence type is "PowerMap"; its code
        /// field holds the key.
        /// </summary>
        private static ConfigEntityInfo licenseConfigEntityInfo =
            new ConfigEntityInfo()
            {
                EntityName = "new_license",
                NameField = "new_licensetype",
                NameFieldValue = "PowerMap",
                ValueField = "new_licensecode"
            };

        public static ConfigEntityInfo LicenseConfigEntityInfo
        {
            get
            {
                return licenseConfigEntityInfo;
            }
        }

        /// <summary>
        /// The licence code under which the add-on's settings (powerpac_licensecodeconfig) and mappable
        /// entities are stored: the licence type of its licence row.
        /// </summary>
        public static string LicenseKey
        {
            get
            {
                return licenseConfigEntityInfo.NameFieldValue;
            }
        }
    }
}
