namespace CreditCardEncryption
{
    /// <summary>
    /// Two strings held together: the API login and transaction key, or the customer profile id and payment profile
    /// id of a stored token.
    /// </summary>
    internal class StringPairHolder
    {
        public string FirstValue { get; set; }
        public string SecondValue { get; set; }
    }

    internal class StringTripleHolder : StringPairHolder
    {
    }
}
