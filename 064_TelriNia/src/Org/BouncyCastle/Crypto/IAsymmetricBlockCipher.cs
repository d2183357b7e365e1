namespace Org.BouncyCastle.Crypto
{
	/// <summary>
	/// Implementations work on one block per call: callers must split longer data into pieces no
	/// larger than GetInputBlockSize and must call Init before ProcessBlock, since the direction
	/// and key come only from Init.
	/// </summary>
	public interface IAsymmetricBlockCipher
	{
		/**
		 * return the name of the algorithm the cipher implements.
		 *
		 * @return the name of the algorithm the cipher implements.
		 */
		string AlgorithmName { get; }

		/**
		 * Initialise the cipher.
		 *
		 * @param forEncryption if true the cipher is initialised for
		 *  encryption, if false for decryption.
		 * @param param the key and other data required by the cipher.
		 */
		void Init(
			bool			forEncryption,
			ICipherParameters parameters);

		 /**
		 * returns the largest size an input block can be.
		 *
		 * @return maximum size for an input block.
		 */
		int GetInputBlockSize();

		/**
		 * returns the maximum size of the block produced by this cipher.
		 *
		 * @return maximum size of the output block produced by the cipher.
		 */
		int GetOutputBlockSize();

		/**
		 * Process the block of inLen bytes stored in inBuf from offset inOff.
		 *
		 * @param inBuf the input data
		 * @param inOff offset into the inBuf array where the data starts
		 * @param inLen the length of the block to be processed.
		 * @return the resulting byte array of the encryption/decryption process.
		 * @exception InvalidCipherTextException data decrypts improperly.
		 * @exception DataLengthException the input data is too large for the cipher.
		 */
		byte[] ProcessBlock(
			byte[]	inBuf,
			int		inOff,
			int		inLen);
	}
}
