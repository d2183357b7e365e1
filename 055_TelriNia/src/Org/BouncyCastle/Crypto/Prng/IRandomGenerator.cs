namespace Org.BouncyCastle.Crypto.Prng
{
    /// <summary>
    /// Bouncy Castle random source contract; seed material added later is mixed into the state
    /// rather than replacing it, so adding seed never lowers randomness already gathered. Only the
    /// ranged NextBytes requires start plus len to fall within the array.
    /// </summary>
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
        /// <remarks>
        /// <c>bytes</c> array is filled with permanent random data.
        /// </remarks>
        /// <param name="bytes">Array to be filled.</param>
        void NextBytes(byte[] bytes);

        /// <summary>
        /// Fill byte array with random values.
        /// </summary>
        /// <remarks>
        /// If the generator has been primed then the <c>bytes</c> array is filled with permanent random data.
        /// </remarks>
        /// <param name="bytes">Array to be filled.</param>
        /// <param name="start">Start index from which array is filled.</param>
        /// <param name="len">Length to be filled.</param>
        void NextBytes(byte[] bytes, int start, int len);
    }
}
