/*
 * Produces the token for an OperationId: an HMAC-SHA1 over org id, org name, feature code and
 * binary timestamp, keyed with text built from the same three fields plus fixed text, returned as
 * Base64.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class Signature
    {
        public Signature()
        {
        }

        public static string Sign(OperationId id)
        {
            // ToBinary also encodes DateTime.Kind, so signer and validator must use the same Kind
            // for tokens to match.
            var message = id.OrgId + id.OrgName + id.FeatureCode + id.Timestamp.ToBinary();
            var key = string.Format("{0}_SECRET_{1}", (id.OrgId + id.OrgName + id.FeatureCode), "TelriNia");

            using (HMACSHA1 hmac = new HMACSHA1())
            {
                hmac.Key = Encoding.ASCII.GetBytes(key);
                byte[] messageBytes = Encoding.ASCII.GetBytes(message);
                return Convert.ToBase64String((hmac.ComputeHash(messageBytes)));
            }
        }
    }
}
