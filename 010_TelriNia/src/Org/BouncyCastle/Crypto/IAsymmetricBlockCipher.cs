namespace Org.BouncyCastle.Crypto
{
    public interface IAsymmetricBlockCipher
    {

        /**
        * Return the algorithm name for this cipher - for ease of
        * debugging mainly.
        */
        string AlgorithmName { get; }

        /**
         * initialise the underlying cipher.
         *
         * @param forEncryption true if we are setting up for encryption, false otherwise.
         * @param parameters the necessary parameters for the underlying cipher to be initialised.
         */
        void Init(bool forEncryption, ICipherParameters parameters);

        /**
         * Return the maximum size for an input block to this cipher.
         *
         * @return maximum size for an input block.
         */
        int GetInputBlockSize();

        /**
         * Return the maximum size for an output block to this cipher.
         *
         * @return maximum size for an output block.
         */
        int GetOutputBlockSize();

        /**
         * process the block of inLen bytes stored in inBuf from inOff.
         *
         * @param inBuf the input buffer
         * @param inOff the offset into the in buffer the data starts at
         * @param inLen the length of data to be processed
         * @return the resulting byte array of the encryption/decryption process.
         * @exception InvalidCipherTextException data decrypts improperly.
         * @exception DataLengthException the input data is too large for the cipher.
         */
        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }
}
