namespace Org.BouncyCastle.Crypto
{
    /**
     * Interface that a message digest conforms to.
     */
    public interface IDigest
    {
        /// <summary>
        /// Algorithm name
        /// </summary>
        string AlgorithmName { get; }

        /**
         * Return the size in bytes of the digest produced by this message digest.
         *
         * @return the size in bytes of the digest produced by this message digest.
         */
        int GetDigestSize();

        /**
         * Returns the size in bytes that the input block must be multiple of.
         *
         * @return the size in bytes of the input block.
         */
        int GetByteLength();

        /**
         * Update the message digest with a single byte.
         *
         * @param input the input byte to be entered.
         */
        void Update(byte input);

        /**
         * Update the message digest with a block of bytes.
         *
         * @param input the byte array containing the data.
         * @param inOff the offset into the byte array where the data starts.
         * @param length the length of the data.
         */
        void BlockUpdate(
            byte[] input,
            int inOff,
            int length);

        /**
         * Close the digest, producing the final digest value. The doFinal
         * call leaves the digest reset.
         *
         * @param output the array the digest is to be copied into.
         * @param outOff the offset into the out array the digest is to start at.
         */
        int DoFinal(
            byte[] output,
            int outOff);

        /**
         * Reset the digest back to its initial state.
         */
        void Reset();
    }
}
