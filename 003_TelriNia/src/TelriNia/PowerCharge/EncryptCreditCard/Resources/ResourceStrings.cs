namespace TelriNia.PowerCharge.EncryptCreditCard.Resources
{
    /// <summary>
    /// The characters StringHandling.fncCleanPostString removes from a gateway post: line breaks, tabs, quotes and
    /// angle brackets, which a form post to the gateway can't carry. The source holds no other list for the
    /// gateways with lists of their own, so they clean the same characters.
    /// </summary>
    public class ResourceStrings
    {
        public string[] LookupPairOne = { "\r", "\n", "\t", "\"", "'", "<", ">" };
        public string[] LookupPairTwo = { "\r", "\n", "\t", "\"", "'", "<", ">" };
        public string[] LookupPairThree = { "\r", "\n", "\t", "\"", "'", "<", ">" };
    }

    public static class CommonStrings
    {
        /// <summary>What stands before the last four characters of a masked value.</summary>
        public const string MASKED = "XXXXXXXXXXXX";
    }
}
