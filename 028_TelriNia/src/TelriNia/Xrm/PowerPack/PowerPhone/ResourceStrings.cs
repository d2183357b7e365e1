namespace TelriNia.Xrm.PowerPack.PowerPhone
{
    /// <summary>
    /// PowerPhone's resource strings that its licence check names (the part holds no .resx): the value field of the
    /// licence row on POPowerPhone_Setting, beside its name field POPowerPhone_name, and the product's feature code.
    /// </summary>
    internal static class ResourceStrings
    {
        internal const string LicenseField = "POPowerPhone_value";

        internal const string ProductPowerPhone = "PowerPhone";
    }
}
