namespace AchPayments
{
    /// <summary>
    /// Two strings held together: the customer profile id and the payment profile id read from a stored token,
    /// or a merchant login and transaction key.
    /// </summary>
    public class TextPair
    {
        public string first { get; set; }
        public string second { get; set; }
        // 019's AuthorizeNetAchHelper names them First and Second.
        public string First { get { return first; } set { first = value; } }
        public string Second { get { return second; } set { second = value; } }
    }

    public class TextTriple : TextPair
    {
    }
}
