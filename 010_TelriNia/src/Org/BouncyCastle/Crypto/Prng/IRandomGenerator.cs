/*
 * Declares a random byte source that can be reseeded from byte arrays or longs.
 */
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
