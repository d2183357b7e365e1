namespace Org.BouncyCastle.Crypto
{
	/// <remarks>
	/// Base interface for a public/private key block cipher.
	/// </remarks>
	public interface IAsymmetricBlockCipher
	{
		/// <summary>The name of the underlying algorithm.</summary>
		/// <returns>The algorithm name.</returns>
		string AlgorithmName { get; }

		/// <summary>Initialise the cipher.</summary>
		/// <param name="forEncryption">If true the cipher is initialised for encryption,
		/// if false for decryption.</param>
		/// <param name="parameters">The key and other data required by the cipher.</param>
		void Init(bool forEncryption, ICipherParameters parameters);

		/// <summary>Maximum size for an input block to <c>ProcessBlock</c>.</summary>
		int GetInputBlockSize();

		/// <summary>Maximum size of the output block provided by <c>ProcessBlock</c>.</summary>
		int GetOutputBlockSize();

		/// <summary>Process a single block using the basic cipher.</summary>
		/// <param name="inBuf">The input data.</param>
		/// <param name="inOff">Offset into inBuf where the input data starts.</param>
		/// <param name="inLen">The length of the input data.</param>
		/// <returns>The result of the processing operation.</returns>
		/// <exception cref="InvalidCipherTextException">Input data decrypts
		/// wrongly (e.g. via RSA PKCS1v1_5 unwrapping).</exception>
		byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}
}
