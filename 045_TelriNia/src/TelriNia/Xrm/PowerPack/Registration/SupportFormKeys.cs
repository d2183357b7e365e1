namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Names of the parameters that a feature's extension step passes in its configuration.
    /// </summary>
    public static class ConfigurationPropertyKeys
    {
        public const string FeatureCode = "FeatureCode";
        public const string PowerPackName = "PowerPackName";
        public const string FeaturePortalUrl = "FeaturePortalUrl";
    }

    /// <summary>
    /// The support form's own parameter and message.
    /// </summary>
    public static class SupportForm
    {
        public const string PowerWebFormPageNameParam = "PowerWebFormPageName";
        public const string PowerWebFormStepArgumentException = "The support form step must pass FeatureCode, PowerPackName, PowerWebFormPageName and FeaturePortalUrl.";
    }

    /// <summary>
    /// The user record that the support form reads.
    /// </summary>
    public static class CSRegardingObject
    {
        public const string ENTITY_NAME = "systemuser";

        public static class Schema
        {
            public static class Attributes
            {
                public const string firstname = "firstname";
                public const string lastname = "lastname";
                public const string internalemailaddress = "internalemailaddress";
            }
        }
    }

    /// <summary>
    /// The feature licence record (entity and fields) that the support form reads the support URL from, as 025's
    /// copy of SupportFormExtension names them.
    /// </summary>
    public static class PowerPack
    {
        public const string CEstr511f9f00dfd211f0f8149000c0035749 = "hntr_featurelicense";
        public const string Fieldstr1908af1198ac2e87a3a69148b31b4a38 = "hntr_name";
        public const string Fieldstr351a16b823c5d129f4893b4498fe7e58 = "hntr_supporturl";
    }
}
