/*
 * Builds a registration token from the current UTC time, feature code, org id, org name and active
 * user count, joined by underscores. The text is encoded as UTF-16 and split into chunks no larger
 * than the cipher's input block size. Each chunk is RSA-encrypted with PKCS#1 padding under an
 * embedded public key. The ciphertext blocks are concatenated and Base64-encoded. GetCount
 * supplies the user figure from the organization resources request.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class UserCount
    {
        /// <summary>
        /// The false argument marks a public key, and the sign value 1 makes both byte arrays read
        /// as unsigned numbers.
        /// </summary>
        private static readonly RsaKeyParameters PubKey = new RsaKeyParameters(
                                    false,
                                    new BigInteger(1, Convert.FromBase64String("x7o5W6vkJzWjEaty2vWv52dqK/5DUyZouLYXkDPCayxVImtZlz6ukIw7gcUSVbtSOdPnm2bPYDtEsn5J4120ITlaI2Q9DND0d/Em0eisSavt8qdlUKp6RwG/D9RB7nFZXxygvU0PrkGr9QefwEfiYM29FAFB8i7sr71ni8pT6n7pfBG+7O7sIzpmD7DeeQHOInyLv9a/0jXyqalW/Wi8XCaFxsdOk95ojUFg9aLIs1+Q465p6ytYVn6ovgda7XMcRKGX7Ee+Ym+QIVlTg6iDUGN+qBQUH79iq9RR4f84k1XVXSw3xMKWl7bCT/Q4iv7jPGU84GoMNwL8W9JyaVHy3w==")),
                                    new BigInteger(1, Convert.FromBase64String("AQAB"))
                                );

        public static string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
        {
            // Underscores are removed because "_" separates the fields of the plaintext. For
            // example, "my_org" becomes "myorg", so the parts stay splittable.
            string orgNameLegitOnly = ofinfo.UniqueOrgName.Replace("_", "");

            // ToBinary packs the UTC timestamp, including its Kind, into a 64-bit value written
            // here as a decimal string.
            string sToEncrypt = DateTime.UtcNow.ToBinary().ToString()
                              + "_" + ofinfo.FeatureCode
                              + "_" + ofinfo.OrgId.ToString()
                              + "_" + orgNameLegitOnly
                              + "_" + GetCount(svcAdmin).ToString()
                              ;

            var encoding = new UnicodeEncoding();
            var data = encoding.GetBytes(sToEncrypt);


            //1. Create encrypting cypher
            Pkcs1Encoding cypher = new Pkcs1Encoding(new RsaEngine());

            //2. Init the cypher, set to encrypt mode ("true" for this first argument); also pass key
            cypher.Init(true, PubKey);

            //3. Encrypt the data, and store the results 
            //   (data is broken up into chunks depending on cypher's input block size)
            var inBlockSize = cypher.GetInputBlockSize();
            // PKCS#1 padding makes the input block smaller than the output block, so each chunk
            // grows to exactly outBlockSize bytes.
            var outBlockSize = cypher.GetOutputBlockSize();
            var outputStream = new List<byte>();

            // With an input block size of n, data of 2n+5 bytes is processed as chunks of n, n and
            // 5 bytes, giving three output blocks.
            for (int startIdx = 0; startIdx < data.Length; startIdx += inBlockSize)
            {
                int dataToRead = Math.Min(inBlockSize, (data.Length - startIdx));
                byte[] outputData = cypher.ProcessBlock(data, startIdx, dataToRead);
                // Each chunk must come back as a full output block, so the concatenated result can
                // be split back into fixed-size blocks.
                if (outputData.Length != outBlockSize)
                {
                    throw new Exception("Something went very wrong when trying to encrypt the data.");
                }

                outputStream.AddRange(outputData);
            }

            //4. base64 encode the data to put it in a string
            return Convert.ToBase64String(outputStream.ToArray());
        }
      
        /// <summary>
        /// Issues the resources request through whichever service is passed. GetEncryptedCount
        /// calls it each time it builds a token.
        /// </summary>
        public static int GetCount(IOrganizationService svcAdmin)
        {
            RetrieveOrganizationResourcesResponse orgRes = (RetrieveOrganizationResourcesResponse)svcAdmin.Execute(new RetrieveOrganizationResourcesRequest());
            return orgRes.OrganizationResources.CurrentNumberOfActiveUsers;
        }

    }
}
