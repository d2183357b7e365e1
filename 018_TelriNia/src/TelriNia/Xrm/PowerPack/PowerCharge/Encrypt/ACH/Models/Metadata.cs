namespace TelriNia.Xrm.PowerPack.PowerCharge.Encrypt.ACH.Models
{
    /// <summary>
    /// Field names of the ACH form (ach_ach). The gateway is the field GlobalFunctions.ResolveFormGateway
    /// writes, the parent account and contact are the lookups EncryptACH_AuthorizeNet reads.
    /// </summary>
    public static class Metadata
    {
        public static class AchAttributes
        {
            /// <summary>The name of the pre-image registered on the Update step.</summary>
            public const string pre_entity = "PreImage";
            public const string name_on_account = "po_aba_nameonaccount";
            public const string routing_masked = "po_aba_routingnumber";
            public const string acct_masked = "po_aba_accountnumber";
            public const string ach_type = "po_aba_achtype";
            public const string bank_name = "po_aba_bankname";
            public const string ach_gateway = "po_aba_gateway";
            public const string tokenEncrypted = "po_aba_token";
            public const string encryptTransaction_log = "po_aba_status";
            public const string first_name = "po_aba_firstname";
            public const string last_name = "po_aba_lastname";
            public const string street1 = "po_aba_street1";
            public const string street2 = "po_aba_street2";
            public const string city = "po_aba_city";
            public const string state = "po_aba_state";
            public const string zip = "po_aba_zip";
            public const string country = "po_aba_country";
            public const string phone = "po_aba_phone";
            public const string email = "po_aba_email";
            public const string parent_account = "account";
            public const string parent_contact = "contact";
        }
    }

    /// <summary>
    /// The fields EncryptACH_AuthorizeNet writes its outcome to: the same masked numbers, token and status that
    /// EncryptACH reads on the next Create or Update.
    /// </summary>
    public static class ConstantsEncrypt
    {
        public static class RegistrationForm
        {
            public const string token = Metadata.AchAttributes.tokenEncrypted;
            public const string routingNumber = Metadata.AchAttributes.routing_masked;
            public const string accountNumber = Metadata.AchAttributes.acct_masked;
            public const string status = Metadata.AchAttributes.encryptTransaction_log;
        }
    }

    /// <summary>
    /// The po_parameter names of the Authorize.Net credentials and service mode, as GlobalFunctions reads them.
    /// </summary>
    public static class ConstantsANET
    {
        public static class Env
        {
            public const string ANET_ApiLoginID = "AuthorizeNet_ApiLogin";
            public const string ANET_TransactionKey = "AuthorizeNet_TransactionKey";
            public const string ANET_TEST = "AuthorizeNet_ServiceMode";
            public const string ANET_TEST_ON = "test";
            public const string ANET_TEST_OFF = "live";
        }
    }
}
