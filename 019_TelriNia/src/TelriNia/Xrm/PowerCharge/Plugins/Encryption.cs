/*
 * RSA-encrypts a UTF-8 string with a fixed public key, exponent 65537, using BouncyCastle's raw
 * RsaEngine. Input longer than one block is cut into chunks and encrypted chunk by chunk. The
 * output blocks are joined and returned as one Base64 string.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public static class Encryption
    {
        public static String GetOutput(string strValueToEncrypt)
        {
            try
            {

                // The modulus is given as a decimal string; false marks these as public-key
                // parameters.
                var PublicKey = new RsaKeyParameters(false,
                            new BigInteger("22892773776512277077731525279755312374660578264132226154812123556068240920468719968230187925246473841720297944607210844634408312378565926201673807689296325298326786098296055899590467845961018219491653075537633116507452221813431919300847146494356019011620337109868452351692129807261919005021054444295923818317028493748588954909825261760032746221660420128394964788527731418100509134073982237587283311162801692912126127142225067856829808801108404993438472347148937251954347819639673123312142054529306304590764249110227478865135161377938196910961810795863347494111460593005071679947200115137642871524678642841812874814607"),
                            new BigInteger("65537"));

                var PlainTextBytes = Encoding.UTF8.GetBytes(strValueToEncrypt);

                var Encryptor = new RsaEngine();
                Encryptor.Init(true, PublicKey);
                // When encrypting, the raw engine's input block is one byte shorter than the
                // modulus, and each output block is the full modulus length.
                var InputBlockSize = Encryptor.GetInputBlockSize();

                var encryptedBytes = new List<byte>();

                // For example, with an input block of 255 bytes, 600 plaintext bytes give chunks
                // at 0, 255 and 510 of lengths 255, 255 and 90, so three output blocks.
                for (int chunkPosition = 0;
                        chunkPosition < PlainTextBytes.Length;
                        chunkPosition += InputBlockSize)
                {

                    // Math.Min trims the last chunk to the bytes that remain, so ProcessBlock
                    // never reads past the array.
                    encryptedBytes.AddRange(Encryptor.ProcessBlock(PlainTextBytes, chunkPosition, Math.Min(InputBlockSize,
                        PlainTextBytes.Length - chunkPosition)));
                }

                return Convert.ToBase64String(encryptedBytes.ToArray());

            }
            catch (Exception e)
            {
                // The exception is rethrown as a plain Exception whose message holds the full
                // original text, including its stack trace.
                throw new Exception(e.ToString());
            }
        }
    }
}
