/*
 * Encrypts a string with a fixed RSA public key using BouncyCastle's bare RsaEngine and returns
 * the cipher bytes as Base64.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
    public static class Encryption
    {
        public static string GetOutput(string data)
        {
            const string modulus = "117981042332374314336788749781398264457937703833616215387310102680585872965034212140417722030657282299756840588185874414784131863907195920002776196204813742183952463215631173104187780108999246677880102981192839310801208742768258911586904730027735747455352766592312049450264633471809465001879031066045969818921";
            const string exponent = "65537";
            var key = new RsaKeyParameters(false, new BigInteger(modulus), new BigInteger(exponent));
            var cipher = new RsaEngine();
            cipher.Init(true, key);
            
            byte[] bData = Encoding.UTF8.GetBytes(data);

            int inputBlockSize = cipher.GetInputBlockSize();

            List<byte> outputBytes = new List<byte>();
            // The UTF-8 bytes are cut into chunks no larger than the engine's input block size,
            // and the last chunk may be shorter. Each chunk is encrypted on its own and the output
            // blocks are appended in order. Empty input produces no blocks and an empty Base64
            // string.
            for (int bytePos = 0; bytePos < bData.Length; bytePos+=inputBlockSize)
            {
                outputBytes.AddRange(cipher.ProcessBlock(bData, bytePos, Math.Min(inputBlockSize, bData.Length - bytePos)));
            }
            return Convert.ToBase64String(outputBytes.ToArray());
        }
    }
}
