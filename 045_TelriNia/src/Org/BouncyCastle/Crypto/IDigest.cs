namespace Org.BouncyCastle.Crypto
{
    /// <summary> Interface that a message digest conforms to.</summary>
    public interface IDigest
    {
        /// <summary>The algorithm name.</summary>
        string AlgorithmName {get;}
		
        /// <summary>The digest size in bytes.</summary>
        int GetDigestSize();
    	
        /// <summary>The internal byte length of this digest when used in implementing HMAC.</summary>
        int GetByteLength();
		
        /// <summary> Update the message digest with a single byte.</summary>
        /// <param name="input">The input byte to be entered.</param>
        void Update(byte input);
		
        /// <summary>Update the message digest with a block of bytes.</summary>
        /// <param name="input">The byte array containing the data.</param>
        /// <param name="inOff">The offset into the byte array where the data starts.</param>
        /// <param name="length">The length of the data.</param>
        void BlockUpdate(byte[] input, int inOff, int length);
		
        /// <summary>Close the digest, producing the final digest value.</summary>
        /// <param name="output">The destination for the hash.</param>
        /// <param name="outOff">The offset into the out array the digest is to start at.</param>
        int DoFinal(byte[] output, int outOff);
		
        /// <summary>Reset the digest back to it's initial state.</summary>
        void Reset();            
    }
}
