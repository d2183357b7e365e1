/*
 * Produces an encrypted usage report for the registration service. GetEncryptedCount joins a
 * timestamp, the feature code, the organization id, the organization name and the current count
 * from GetCount into one string. It then encrypts that string block by block with a fixed RSA
 * public key and returns the result as base64.
 */
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;
using System.Text;
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Math;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class UserCount
    {
        /// <summary>
        /// A public-only key, since false marks it as not private; both BigIntegers read their
        /// bytes as an unsigned big-endian magnitude.
        /// </summary>
        private static readonly RsaKeyParameters RsaPublicKey = new RsaKeyParameters(false, new BigInteger(1, Convert.FromBase64String("u7VwHhNWHRVQuKDSge6xfiyMn7ZpdG6p5AnKMxes9Xs=")), new BigInteger(1, Convert.FromBase64String("EQAB")));

        public static string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
        {
            // Underscores are removed so the organization name adds no extra _ separators to the
            // joined string.
            var licId = ofinfo.UniqueOrgName.Replace("_", "");
            // Build a data structure of the counts
            String usageData =
                DateTime.UtcNow.ToBinary() + "_" +
                ofinfo.FeatureCode + "_" +
                ofinfo.OrgId + "_" +
                licId + "_" +
                GetCount(svcAdmin);

            // Convert the data into a Unicode byte array
            UnicodeEncoding byteConverter = new UnicodeEncoding();
            // UnicodeEncoding yields UTF-16 with two bytes per character, so a 40-character string
            // gives 80 bytes to encrypt.
            byte[] inputBlock = byteConverter.GetBytes(usageData);

            // Encrypt the byte array.
            Pkcs1Encoding eng = new Pkcs1Encoding(new RsaEngine());
            eng.Init(true, RsaPublicKey);
            // PKCS#1 padding makes each input block smaller than the output block. For example, if
            // the input block size were 10, 25 bytes would be encrypted as blocks of 10, 10 and 5,
            // each producing one full output block.
            int blockSize = eng.GetInputBlockSize();
            int outputBlockSize = eng.GetOutputBlockSize();

            List<byte> encryptedBytes = new List<byte>();
            // Iterate through byte array by block.
            for (var i = 0; i < inputBlock.Length; i += blockSize)
            {
                int length = Math.Min(blockSize, inputBlock.Length - i);
                byte[] block = eng.ProcessBlock(inputBlock, i, length);
                if (block.Length != outputBlockSize)
                {
                    throw new Exception("Invalid block size.");
                }
                encryptedBytes.AddRange(block);
            }
            // Return the encrypted bytes as a base 64 string.
            return Convert.ToBase64String(encryptedBytes.ToArray());

        }

        public static int GetCount(IOrganizationService svcAdmin)
        {
            string countQry = "<fetch aggregate=\"true\" mapping=\"logical\" count=\"1000\"><entity name=\"troolio_powerpack\"><filter><attribute name=\"isdisabled\" value=\"0\" operator=\"eq\" /></filter><attribute alias=\"powerpack_count\" name=\"troolio_powerpackid\" aggregate=\"count\" /></entity></fetch>";
            var fetchQuery = new FetchExpression(countQry);
            var countasyncRes = svcAdmin.RetrieveMultiple(fetchQuery);
            // The aggregate count comes back as an AliasedValue on the first row, and the filter
            // counts only rows whose isdisabled is 0.
            int count = (int)countasyncRes.Entities[0].GetAttributeValue<AliasedValue>("powerpack_count").Value;
            return count;

        }


    }
}
