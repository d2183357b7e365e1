/*
 * Key parameters compare and hash by their public/private flag alone, so any two instances with
 * the same flag count as equal.
 */
namespace Org.BouncyCastle.Crypto
{
	/**
	 * Base class for parameters for asymmetric ciphers and key agreement algorithms.
	 */
	public class AsymmetricKeyParameter
		: ICipherParameters
	{
		/// <summary>
		/// Set once in the constructor: true marks a private key and false a public one.
		/// </summary>
		private readonly bool privateKey;

		public AsymmetricKeyParameter(
			bool privateKey)
		{
			this.privateKey = privateKey;
		}

		public bool IsPrivate
		{
			get { return privateKey; }
		}

        public override bool Equals(
            object obj)
        {
            AsymmetricKeyParameter other = obj as AsymmetricKeyParameter;

            if (other == null)
            {
                return false;
            }

            // Resolves to the protected overload, which compares only the flag.
            return Equals(other);
        }

        protected bool Equals(
            AsymmetricKeyParameter other)
        {
            return privateKey == other.privateKey;
        }

        public override int GetHashCode()
        {
            return privateKey.GetHashCode();
        }
    }
}
