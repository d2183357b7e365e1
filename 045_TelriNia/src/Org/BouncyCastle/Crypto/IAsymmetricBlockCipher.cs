namespace Org.BouncyCastle.Crypto
{
    /**
    * base interface for a public/private key block cipher.
    */
    public interface IAsymmetricBlockCipher
    {
        /**
        * The name of the algorithm this cipher implements.
        */
        string AlgorithmName
        {
            // The name is read-only here, and any implementation reports it whether or not Init
            // has been called.
            get;
        }

        /**
        * initialise the cipher.
        *
        * @param forEncryption if true the cipher is initialised for
        *  encryption, if false for decryption.
        * @param param the key and other data required by the cipher.
        */
        void Init(bool forEncryption, ICipherParameters parameters);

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
        * process the block of len bytes stored in in.
        *
        * @exception DataLengthException the block is too large to be processed.
        * @exception InvalidCipherTextException if the cipher is decrypting and the input
        * is not cipher text.
        */
        byte[] ProcessBlock(byte[] inBuf, int inOff, int inLen);
    }
}
