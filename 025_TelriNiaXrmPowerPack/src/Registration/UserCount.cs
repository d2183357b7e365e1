/*
 * Builds an RSA-encrypted Base64 token carrying the current UTC time, feature code, organization
 * id, organization name and a count of enabled users. GetEncryptedCount joins these fields with
 * '|', encodes the text as UTF-16 and encrypts it in PKCS#1 blocks with a built-in public key. It
 * then concatenates the blocks and returns them as Base64. GetCount supplies the user total
 * through an aggregate FetchXML query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class UserCount
    {
        public static string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
        {
            //cannot allow || pattern since this is how they will be split out
            string strOrgFriendlyName = ofinfo.UniqueOrgName.Replace("|", "");
            // DateTime.ToBinary packs ticks and kind into a long, so the first field is a signed
            // integer rather than a formatted date.
            string strVal = DateTime.UtcNow.ToBinary().ToString() + "|" +
                        ofinfo.FeatureCode + "|" +
                        ofinfo.OrgId.ToString() + "|" +
                        strOrgFriendlyName + "|" +
                        GetCount(svcAdmin).ToString();

            // UnicodeEncoding is UTF-16 little-endian, two bytes per character, and GetBytes adds
            // no byte-order mark.
            UnicodeEncoding ByteConverter = new UnicodeEncoding();
            byte[] inbuffer = ByteConverter.GetBytes(strVal);

            Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding e = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine());
            e.Init(true, s_keyPublicBC);

            int nInBlockSize = e.GetInputBlockSize();
            int nOutBlockSize = e.GetOutputBlockSize();
            List<byte> lstOut = new List<byte>();
            // The plaintext is cut into chunks no larger than the input block size and each chunk
            // is encrypted alone. With block size k and 2k+10 bytes, the loop runs three times,
            // the last chunk holds 10 bytes, and the output is three full blocks.
            for (int i = 0; i < inbuffer.Length; i += nInBlockSize)
            {
                int n = Math.Min(nInBlockSize, inbuffer.Length - i);
                byte[] rslt = e.ProcessBlock(inbuffer, i, n);
                if (rslt.Length != nOutBlockSize) { throw new Exception("Unexpected block size creating user count."); }
                lstOut.AddRange(rslt);
            }
            return Convert.ToBase64String(lstOut.ToArray());
        }

        public static int GetCount(IOrganizationService svcAdmin)
        {
            //use fetch instead of querybyattribute to avoid including the ms_dyn system user
            string strFetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' aggregate='true'>" +
                                "<entity name='systemuser'>" +
                                    "<attribute name='systemuserid' aggregate='count' alias='fetch_count' />" +
                                    "<filter type='and'>" +
                                    "<condition attribute='isdisabled' operator='eq' value='false' />" +
                                    "<condition attribute='accessmode' operator='neq' value='3' />" +
                                    "<condition attribute='accessmode' operator='neq' value='5' />" +
                                    "</filter>" +
                                "</entity>" +
                              "</fetch>";
            EntityCollection col = svcAdmin.RetrieveMultiple(new FetchExpression(strFetch));
            // An aggregate fetch returns one row; the count comes back as an AliasedValue under
            // the fetch_count alias and is unboxed to int.
            return (int)col.Entities[0].GetAttributeValue<AliasedValue>("fetch_count").Value;
        }

        private const string strPubKeyModulusB64 = "qhNwVHJpzTnjVHsZ7cPw6b0iyypQnL2svZJMh/2qX+" +
            "zNrUl3vJRy1AKetXmtlFo/0/Q9CyWLdEfu4ihkyw8RF/pIpknHKqWoY08ZFzgXpYBaCQFDYP6NaGSvrZS67WnAizo7tZ" +
            "18blzNPNdytIo7Eal2FkJYrXZRGFFngWoCHr0=";
        private const string strPubKeyExpB64 = "AQAB";

        /// <summary>
        /// Modulus and exponent are decoded as unsigned big-endian magnitudes; false marks the
        /// parameters as a public key.
        /// </summary>
        private static readonly Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters s_keyPublicBC =
            new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false,
                new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(strPubKeyModulusB64)),
                new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(strPubKeyExpB64)));

    }
}
