namespace Org.BouncyCastle.Crypto
{
    /**
     * base interface for operations on upto 2 blocks.
     */
    public interface IAsymmetricBlockCipher
    {
        /// <summary>
        /// Name of the underlying algorithm, for display and lookup.
        /// </summary>
        string AlgorithmName { get; }

        /**
         * initialise the cipher.
         *
         * @param forEncryption if true the cipher is initialised for
         *  encryption, if false for decryption.
         * @param param the key and other data required by the cipher.
         */
        void Init(bool forEncryption, ICipherParameters parameters);

        /// <summary>
        /// Largest input a single ProcessBlock call accepts, which depends on the key and direction
        /// set in Init.
        /// </summary>
        int GetInputBlockSize();

        int GetOutputBlockSize();

        /// <summary>
        /// Processes one block of inLen bytes starting at inOff and returns a new array.
        /// </summary>
        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }
}
