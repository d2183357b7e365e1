/*
 * Computes an OperationId's Token as a Base64 HMAC-SHA1 over its organization, name, feature code
 * and timestamp, keyed by the same identity fields.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using TelriNia.Xrm.PowerPack.PowerWebForm;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class Signature
    {
        public Signature()
        { }
        public static string Sign(OperationId id)
        {
            // ToBinary encodes the DateTime Kind with the ticks, so a different Kind gives a
            // different token.
            var data = id.OrgId + id.OrgName + id.FeatureCode + id.Timestamp.ToBinary(); var key = string.Format("{0}:{1}", id.OrgId + id.OrgName + id.FeatureCode, "POWERPACK");
            var hmac = new HMACSHA1 { Key = Encoding.ASCII.GetBytes(key) };
            var dataBytes = Encoding.ASCII.GetBytes(data);
            var hashBytes = hmac.ComputeHash(dataBytes);
            // The 20-byte hash becomes a 28-character Base64 string.
            return Convert.ToBase64String(hashBytes);
        }
    }
}
