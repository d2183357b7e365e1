using System;

namespace Org.BouncyCastle.Crypto.Prng
{
    /// <remarks>Generic interface for Pseudo-Random Generators for various PRNG algorithms in the Crypto namespace.</remarks>
    public interface IRandomGenerator
    {
        /// <remarks>Add more seed material to the generator.</remarks>
        /// <param name="seed">A byte array to be mixed into the generator's state.</param>
        void AddSeedMaterial(byte[] seed);
        
        /// <remarks>Add more seed material to the generator.</remarks>
        /// <param name="seed">A long value to be mixed into the generator's state.</param>
        void AddSeedMaterial(long seed);
        
        /// <remarks>Fill byte array with random values.</remarks>
        /// <param name="bytes">Array to be filled.</param>
        void NextBytes(byte[] bytes);
        
        /// <remarks>Fill byte array with random values.</remarks>
        /// <param name="bytes">Array to receive bytes.</param>
        /// <param name="start">Index to start filling at.</param>
        /// <param name="len">Length of segment to fill.</param>
        void NextBytes(byte[] bytes, int start, int len);
    }
}
