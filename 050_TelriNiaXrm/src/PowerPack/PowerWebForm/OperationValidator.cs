/*
 * Accepts an OperationId only if OrgId parses as a GUID, no text field is blank, the feature code
 * matches the caller's, the token equals a fresh signature and the timestamp is at most two
 * minutes old. Any failure, including a malformed GUID, is logged in detail through an OrgLogger
 * for the token's organization and replaced by one generic InvalidOperationException, so callers
 * never learn which check failed.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class OperationValidator
    {
        public OperationValidator()
        {
        }

        public static void Validate(OperationId id, string featureCode)
        {
            try
            {
                // Only the parse matters; a null or non-GUID OrgId throws here and goes to the
                // catch block.
                new Guid(id.OrgId);

                if (String.IsNullOrWhiteSpace(id.Token)
                    || String.IsNullOrWhiteSpace(id.OrgId)
                    || String.IsNullOrWhiteSpace(id.OrgName)
                    || String.IsNullOrWhiteSpace(id.FeatureCode))
                    throw new ArgumentNullException("Invalid Token: " + GetOperationSummary(id));

                if (id.FeatureCode != featureCode)
                    throw new ArgumentException("The operation '" + id.FeatureCode + "' is invalid for this feature '" + featureCode + "'.");

                if (Signature.Sign(id) != id.Token)
                    throw new ArgumentException("Badly signed token: " + GetOperationSummary(id));

                // Compares raw ticks, so Timestamp must be UTC: made at 10:00:00, the call passes
                // at 10:02:00 and fails at 10:02:01.
                if (DateTime.UtcNow > id.Timestamp + new TimeSpan(0, 2, 0)) //two minutes after calling, can no longer log.
                    throw new ArgumentException("Operation is past valid date: " + GetOperationSummary(id));
            }
            catch (Exception ex)
            {
                ILog logger = new OrgLogger(id.OrgId, id.OrgName);

                if (logger.IsErrorEnabled)
                    logger.Error("Invalid operation.", ex);

                throw new InvalidOperationException("An unauthorized operation has occurred.");
            }
        }

        private static string GetOperationSummary(OperationId id)
        {
            // Blank fields show as NA so the logged summary stays readable; the timestamp uses the
            // current culture's default format.
            string feature = (String.IsNullOrWhiteSpace(id.FeatureCode) ? "NA" : id.FeatureCode)
                , orgid = (String.IsNullOrWhiteSpace(id.OrgId) ? "NA" : id.OrgId)
                , orgname = (String.IsNullOrWhiteSpace(id.OrgName) ? "NA" : id.OrgName)
                , token = (String.IsNullOrWhiteSpace(id.Token) ? "NA" : id.Token);

            return string.Format("Feature='{0}', OrgId='{1}', OrgName='{2}', Token='{3}', Timestamp='{4}'",
                feature, orgid, orgname, token, id.Timestamp.ToString());
        }
    }
}
