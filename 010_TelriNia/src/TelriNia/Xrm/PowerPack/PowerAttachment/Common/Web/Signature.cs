/*
 * Produces the OperationId Token as a Base64 HMAC-SHA256 hash over the identifying fields and
 * timestamp, keyed by the org fields plus a fixed secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web
{
    public class Signature
    {
        public Signature()
        {

        }
        public static string Sign(OperationId id)
        {
            // Fields are joined without separators and encoded as ASCII, so any non-ASCII
            // character becomes '?'.
            var signable = id.OrgId + id.OrgName + id.FeatureCode + id.TokenVersion + id.Timestamp.ToBinary();
            var keyBase = string.Format("{0}|{1}", (id.OrgId + id.OrgName + id.FeatureCode), "SIGNING_SECRET_PLACEHOLDER");
            var hmac = new HMACSHA256 { Key = Encoding.ASCII.GetBytes(keyBase) };
            var signableBytes = Encoding.ASCII.GetBytes(signable);
            var sEncodedHash = hmac.ComputeHash(signableBytes);
            var sEncodedHashInBase64 = Convert.ToBase64String(sEncodedHash);
            return sEncodedHashInBase64;
        }
    }
}
