using Org.BouncyCastle.Crypto;

namespace Org.BouncyCastle.Crypto
{/// <summary>Asymmetric block ciphers are expected to conform to this interface.</summary>
	/// <summary>
	/// Asymmetric ciphers work on one block at a time; inputs larger than GetInputBlockSize are
	/// rejected.
	/// </summary>
	public interface IAsymmetricBlockCipher
	{
		/// <summary>The name of the algorithm this cipher implements.</summary>
		string AlgorithmName { get; }
		/// <summary>
		/// Initialise the cipher.
		/// <p>Parameter can be either an AsymmetricKeyParameter or a ParametersWithRandom</p>
		/// </summary>
		/// <param name="forEncryption">Initialise for encryption if true, for decryption if false.</param>
		/// <param name="parameters">The key and other data required by the cipher.</param>
		/// <exception cref="T:System.ArgumentException">If the parameters argument is inappropriate.</exception>
		void Init(bool forEncryption, ICipherParameters parameters);

		/// <summary>
		/// Maximum size for an input block to <see cref="M:Org.BouncyCastle.Crypto.IAsymmetricBlockCipher.ProcessBlock(System.Byte[],System.Int32,System.Int32)" />
		/// </summary>
		int GetInputBlockSize();

		/// <summary>Maximum size of a block output by <see cref="M:Org.BouncyCastle.Crypto.IAsymmetricBlockCipher.ProcessBlock(System.Byte[],System.Int32,System.Int32)" /></summary>
		int GetOutputBlockSize();

		/// <summary>Process a block.</summary>
		/// <param name="inBuf">The input buffer.</param>
		/// <param name="inOff">The offset into <c>inBuf</c> that the input block begins.</param>
		/// <param name="inLen">The length of the input block.</param>
		/// <exception cref="T:Org.BouncyCastle.Crypto.InvalidCipherTextException">Input decrypts improperly.</exception>
		/// <exception cref="T:Org.BouncyCastle.Crypto.DataLengthException">Input is too large for the cipher.</exception>
		byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
	}

    /// <summary>Interface that a message digest should conform to.</summary>
	public interface IDigest
	{
		/// <summary>The name of the algorithm this digest implements.</summary>
		string AlgorithmName { get; }
		/// <summary>
		/// Size in bytes of the result DoFinal writes; output needs at least this many bytes from
		/// outOff.
		/// </summary>
		int GetDigestSize();
		/// <summary>
		/// Internal block length in bytes, which HMAC-style constructions use for padding keys.
		/// </summary>
		int GetByteLength();
		/// <summary>
		/// Feeds one byte into the running digest.
		/// </summary>
		void Update(byte input);
		/// <summary>
		/// Feeds length bytes of input starting at inOff.
		/// </summary>
		void BlockUpdate(byte[] input, int inOff, int length);
		/// <summary>
		/// Writes the digest at outOff, returns the byte count and resets the digest for reuse.
		/// </summary>
		int DoFinal(byte[] output, int outOff);
		/// <summary>
		/// Discards all data fed so far and restores the initial state.
		/// </summary>
		void Reset();
	}
}
namespace Org.BouncyCastle.Crypto.Prng
{
	/// <summary>The base interface for implementations of a pseudo-random bit generator (PRBG).</summary>
	public interface IRandomGenerator
	{
		/// <summary>
		/// Add more seed material to the generator.
		/// </summary>
		/// <param name="seed">A byte array to be mixed into the generator's state.</param>
		void AddSeedMaterial(byte[] seed);

		/// <summary>
		/// Add more seed material to the generator.
		/// </summary>
		/// <param name="seed">A long value to be mixed into the generator's state.</param>
		void AddSeedMaterial(long seed);

		/// <summary>
		/// Fill byte array with random values.
		/// </summary>
		/// <param name="bytes">Array to be filled.</param>
		void NextBytes(byte[] bytes);

		/// <summary>
		/// Fill byte array with random values.
		/// </summary>
		/// <param name="bytes">Array to receive bytes.</param>
		/// <param name="start">Index to start filling at.</param>
		/// <param name="len">Length of segment to fill.</param>
		void NextBytes(byte[] bytes, int start, int len);
	}
}
