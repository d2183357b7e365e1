namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    /// <summary>
    /// Transaction's names and messages: its message and input, the card history entity and its fields, the log
    /// entity, the message types, and each gateway's settings in the parameter entity.
    /// </summary>
    public partial class Transaction
    {
        const string STR_Plugin_MessageName = "CREATE";
        const string STR_Trace_Target = "Target";
        const string STR_Setting_State = "powercharge_logstate";
        const string MSG_FORCED = "forced";

        // Card history
        const string STR_Entity_CreditCardHistory = "powercharge_creditcardhistory";
        const string ATTRIBUTE_CHISTORY_ISHISTORY = "powercharge_historical";
        const string ATTRIBUTE_CHISTORY_TOTAL = "powercharge_total";
        const string ATTRIBUTE_CHISTORY_STATUS = "powercharge_transactionstatus";
        const string ATTRIBUTE_CHISTORY_STATUSCODE = "statuscode";
        const string ATTRIBUTE_CHISTORY_DESCRIPTION = "powercharge_description";
        const string ATTRIBUTE_CHISTORY_CURRENCY = "powercharge_currency";
        const string ATTRIBUTE_CHISTORY_NOTES = "powercharge_notes";
        const string STR_Attribute_CHistory_Description = ATTRIBUTE_CHISTORY_DESCRIPTION;

        // Logs
        const string STR_Entity_PPCC_Log = "powercharge_ppcclog";
        const string STR_Attribute_Log_Message = "powercharge_message";
        const string STR_Attribute_Log_EventTime = "powercharge_eventtime";
        const string STR_Attribute_Log_CHistory = "powercharge_creditcardhistoryid";

        // Message types
        const string MessageType_Authorize = "A";
        const string MessageType_Return = "R";

        // Messages
        const string MSG_TRACING_ERROR = "No tracing service.";
        const string ERROR_MSG_Message_Wrong = "This plugin must be executed in the 'Create' message";
        const string MSG_UPDATINGRECORD = "Processing {0} record {1}";
        const string EXCEPTION_MSG_CreditCard_History = "This plugin must be executed in the 'Credit Card History' entity";
        const string EXCEPTION_MSG_IncorrectContext = "This plugin must be executed with the 'Target' attribute set";
        const string TRACE_MSG_BEGIN_REGCHECK = "Checking for registration";
        const string TRACE_MSG_END_REGCHECK = "Registration checked";

        static class PPCCGatewayEPNParams
        {
            public const string STR_Param_EpnAccount = "ePN_Account";
            public const string STR_Param_EpnAccountHash = "ePN_Account_Hash";
            public const string STR_Param_EpnProfileId = "ePN_Profile_ID";
        }

        static class PPCCGatewayHelcimParams
        {
            public const string STR_Param_Helcim_AccountId = "Helcim_Account_ID";
            public const string STR_Param_Helcim_Token = "Helcim_API_Token";
            public const string STR_Param_Helcim_TerminalId = "Helcim_Terminal_ID";
            public const string STR_Param_Helcim_Url = "Helcim_Url";
        }

        static class PPCCGatewayBamboraParams
        {
            public const string STR_Param_Bambora_MerchantId = "Bambora_Merchant_ID";
            public const string STR_Param_Bambora_PaymentsPasscode = "Bambora_Payments_Passcode";
            public const string STR_Param_Bambora_ProfilesPasscode = "Bambora_Profiles_Passcode";
            public const string STR_Param_Bambora_Url = "Bambora_Url";
        }

        static class PPCCGatewayAuthorizeParams
        {
            public const string STR_Param_Authorize_login = "AuthorizeNet_Login_ID";
            public const string STR_Param_Authorize_trankey = "AuthorizeNet_Transaction_Key";
            public const string STR_Param_Authorize_url = "AuthorizeNet_Url";
        }

        static class PPCCGatewayStripeParams
        {
            public const string STR_Param_Stripe_SecretKey = "Stripe_Secret_Key";
        }
    }
}
