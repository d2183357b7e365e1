/*
 * A plain data holder for one ACH transaction request, with no logic of its own. It carries record
 * references, a transaction type and text fields. Amounts and identifiers are kept as strings, so
 * whoever reads them has to parse and check them.
 */
using TelriNia.Xrm.PowerCharge.Plugins;
using Microsoft.Xrm.Sdk;

namespace AchPayments
{
    class AchTransactionRequest
    {
        /// <summary>
        /// Both option values are public, writable fields set on each new instance, not constants,
        /// so any caller can replace them.
        /// </summary>
        public OptionSetValue DefaultOptionValue = new OptionSetValue(1);
        public OptionSetValue EmptyOptionValue = new OptionSetValue(0);

        /// <summary>
        /// Starts false; nothing in this class ever sets it.
        /// </summary>
        public bool IsValidForm
        {
            get;
            set;
        }
        public string Subject
        {
            get;
            set;
        }
        public EntityReference Regarding
        {
            get;
            set;
        }
        public string Description
        {
            get;
            set;
        }

        public EntityReference ACHAccount
        {
            get;
            set;
        }

        public TransactionType_ACH TransactionType
        {
            get;
            set;
        }

        public EntityReference OrderToReturn
        {
            get;
            set;
        }

        /// <summary>
        /// Held as text, so no number format or range is enforced here.
        /// </summary>
        public string Amount
        {
            get;
            set;
        }

        public string OriginalAmount
        {
            get;
            set;
        }

        public string OriginalOrderNumber
        {
            get;
            set;
        }
        public string OriginaltransactionID
        {
            get;
            set;
        }

        public string TransactionID
        {
            get;
            set;
        }

    }
}
