/*
 * Encrypts a string with a fixed RSA public key and returns the result as Base64. The text becomes
 * UTF-8 bytes, which a raw RsaEngine encrypts block by block before the blocks are joined in
 * order.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public static class Encryption
    {
        public static string GetOutput(string strValueToEncrypt)
        {
            string encriptedValue = null;
            try
            {
                // The false flag marks the key as public, and both numbers are parsed as base-16
                // text.
                RsaKeyParameters RsaKeyParameters = new RsaKeyParameters(false, new BigInteger("CECE9DDEF9CE4E5F630748F9037249D88D2BCA4753EB0B1394877C94ACC3CEB94584F3C8569FC86A5D775D0006403C2393336C9FE9149C810C490B6005B3646F0A39CF78572599E402C41A02261E515F6B2C47EE38650F08D81997336B8D825861B9552A1D54C9F1629A991B244D174072A56499D08FA70183AB243FDA68831093", 16), new BigInteger("010001", 16));
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(strValueToEncrypt);
                RsaEngine Engine = new RsaEngine();
                Engine.Init(true, RsaKeyParameters);
                var length = Engine.GetInputBlockSize();
                var List = new List<byte>();
                // Input longer than one block is split. With a block size of 100, 250 bytes become
                // chunks of 100, 100 and 50, each encrypted separately and appended in that order.
                for (int i = 0; i < plainTextBytes.Length; i += length)
                    List.AddRange(Engine.ProcessBlock(plainTextBytes, i, Math.Min(length, plainTextBytes.Length - i)));
                encriptedValue = Convert.ToBase64String(List.ToArray());
                return encriptedValue;
            }
            catch (Exception ex)
            {
                // Any failure, including a null input, is rethrown as a plain Exception whose
                // message holds the original exception's full text.
                throw new Exception(ex.ToString());
            }
        }
    }
}
