namespace Org.BouncyCastle.Crypto
{
    /// <remarks>base interface for a public/private key block transform.</remarks>
	public interface IAsymmetricBlockCipher
	{
        /// <summary>The name of the underlying symmetric cipher, if one exists.</summary>
        string AlgorithmName { get; }

		/// <remarks>Initialise the cipher.</remarks>
		/// <param name="forEncryption">Initialise for encryption if true, for decryption if false.</param>
		/// <param name="parameters">The key or other data required by the cipher.</param>
		void Init(bool forEncryption, ICipherParameters parameters);
        
		/// <returns>The maximum size, in bytes, of an input block.</returns>
		int GetInputBlockSize();

		/// <returns>The maximum size, in bytes, of an output block.</returns>
		int GetOutputBlockSize();
        
		/// <remarks>
		/// Process a single block using the basic cipher.
		/// </remarks>
		/// <param name="inBuf">The input data.</param>
		/// <param name="inOff">Offset into <paramref>inBuf</paramref> to begin processing.</param>
		/// <param name="inLen">The amount of input data to be processed.</param>
		/// <returns>A new byte array containing the processed data.</returns>
		byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}
}
