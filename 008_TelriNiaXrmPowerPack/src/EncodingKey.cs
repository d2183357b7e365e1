namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// The registration service's RSA public key (modulus N and exponent E, as the decimal text BigInteger reads) that
    /// the user count is encrypted with. The key is not in the source, so no registration request is sent.
    /// </summary>
    public static class EncodingKey
    {
        public static string N
        {
            get { throw new System.NotSupportedException("The registration service's public key is not in the source."); }
        }

        public static string E
        {
            get { throw new System.NotSupportedException("The registration service's public key is not in the source."); }
        }
    }
}
