/*
 * Declares three contracts with no implementations: an asymmetric block cipher that is initialised
 * for encryption or decryption and then fed one block at a time, a digest that takes in bytes
 * through Update or BlockUpdate and writes its result with DoFinal, and a random byte source that
 * can be seeded.
 */
namespace Org.BouncyCastle.Crypto
{
    public interface IAsymmetricBlockCipher
    {
        string AlgorithmName { get; }
        void Init(bool forEncryption, ICipherParameters parameters);
        int GetInputBlockSize();
        int GetOutputBlockSize();
        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }
    public interface IDigest
    {
        string AlgorithmName { get; }
        int GetDigestSize();
        int GetByteLength();
        void Update(byte input);
        void BlockUpdate(byte[] input, int inOff, int length);
        int DoFinal(byte[] output, int outOff);
        void Reset();
    }
} 
namespace Org.BouncyCastle.Crypto.Prng
{
    public interface IRandomGenerator
    {
        void AddSeedMaterial(byte[] seed);
        void AddSeedMaterial(long seed);
        void NextBytes(byte[] bytes);
        void NextBytes(byte[] bytes, int start, int len);
    }

}
