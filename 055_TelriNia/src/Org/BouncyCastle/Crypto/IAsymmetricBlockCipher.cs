namespace Org.BouncyCastle.Crypto
{
    /**
     * base interface for general purpose byte oriented asymmetric cipher algorithms.
     */
    public interface IAsymmetricBlockCipher
    {
        /**
         * The name of the algorithm this cipher implements.
         */
        string AlgorithmName { get; }

        /**
         * initialise the cipher.
         *
         * @param forEncryption if true the cipher is initialised for
         *  encryption, if false for decryption.
         * @param param the key and other data required by the cipher.
         */
        void Init(bool forEncryption, ICipherParameters parameters);

        /**
         * Returns the largest size an input block can be.
         *
         * @return maximum size for an input block.
         */
        int GetInputBlockSize();

        /**
         * Returns the maximum size of the block produced by this cipher.
         *
         * @return maximum size of the output block produced by the cipher.
         */
        int GetOutputBlockSize();

        /**
         * process a complete block of input bytes.
         *
         * @param inBuf input byte buffer containing the block to process.
         * @param inOff offset into the buffer the block starts at.
         * @param inLen length of the block to be processed.
         * @return the resulting byte array of the encryption/decryption process.
         * @ if there is a problem with decryption e.g. invalid padding.
         * @ if an incomplete block is passed in.
         */
        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }

}
