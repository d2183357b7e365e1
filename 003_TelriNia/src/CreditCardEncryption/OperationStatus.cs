/*
 * Carries an operation's type and status as settable strings, alongside two default texts.
 */
using System.Text;
using Microsoft.Xrm.Sdk.Query;

namespace CreditCardEncryption
{
    class OperationStatus
    {
        public string OperationType { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Both defaults are public fields, set per instance from MaskTokens.GetString.
        /// </summary>
        public string DefaultTextOne = MaskTokens
            .GetString(29661);
        public string DefaultTextTwo =
            MaskTokens.GetString(29666);
        
    }
}
