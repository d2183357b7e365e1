/*
 * Carries the outcome of a call as plain properties: a success flag with code and message,
 * transaction and reference ids, account and routing numbers, tokens, and verification state.
 * Boolean fields stay false and strings stay null until they are set.
 */
using System.Xml.Serialization;
using System;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public class EncryptionResponse
    {
        public Boolean isSuccessful { get; set; }
        public String code { get; set; }
        public String message { get; set; }
        public String transactionID { get; set; }
        public Boolean isValidToken { get; set; }
        public String accountNumber { get; set; }
        public String routingNumber { get; set; }
        public String refId { get; set; }
        public String resultCode { get; set; }
        public String encryptedToken { get; set; }
        public String customerToken { get; set; }
        public String verify { get; set; }
        /// <summary>
        /// isVerified and updateVerify are separate flags, so each can be set without the other.
        /// </summary>
        public Boolean isVerified { get; set; }
        public Boolean updateVerify { get; set; }
    }
}
