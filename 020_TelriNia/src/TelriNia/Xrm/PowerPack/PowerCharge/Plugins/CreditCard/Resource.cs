namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    /// <summary>
    /// Update's names and messages: its input and output parameters, the card entity, the gateways' settings in
    /// the parameter entity, and its log texts.
    /// </summary>
    public static class Resource
    {
        public const string Constraint = "Target";
        public const string Results = "LogsOutput";
        public const string CreditCardEntityName = "pc_creditcard";

        // Settings
        public const string ePNePartner = "ePN_ePartner";
        public const string ePNusername = "ePN_Username";
        public const string ePNpassword = "ePN_Password";
        public const string helcimAccountId = "Helcim_Account_ID";
        public const string helcimAPIToken = "Helcim_API_Token";
        public const string timezone = "Helcim_Timezone";
        public const string helcimDeviceId = "Helcim_Device_ID";
        public const string bamboraMerchantId = "Bambora_Merchant_ID";
        public const string bamboraPassCode = "Bambora_Payments_Passcode";
        public const string bamboraScriptKey = "Bambora_Script_Key";
        public const string bamboraProfilesPayments = "Bambora_Profiles_Passcode";
        public const string authorizeNetLoginId = "AuthorizeNet_Login_ID";
        public const string authorizeNetClientKey = "AuthorizeNet_Client_Key";
        public const string authorizeNetTransactionKey = "AuthorizeNet_Transaction_Key";
        public const string blMerchantkey = "Bluepay_Merchant_Key";

        // Messages
        public const string NoTracingService = "No tracing service.";
        public const string OnlyUpdate = "This plugin must be executed in the 'Update' message";
        public const string noContact = "This plugin must be executed in the 'Credit Card' entity";
        public const string noContactParameter = "This plugin must be executed with the 'Target' attribute set";
        public const string onExecuteEntityCheck = "Triggering entity logical name is {0} and id is {1}";
        public const string logExecuteStart = "Checking for registration";
        public const string logExecuteInfoStart = "Checking for encryption keys";
        public const string logExecuteError = "Error updating the credit card: ";
        public const string logExecuteLogSet = "Writing logs to output";
        public const string logExecuteLogSetError = "Error writing to output: ";
        public const string getEntityError = "Could not read the credit card's pre-image";
        public const string Missing = "Could not collect data from the form";
        public const string definedGateway = "Could not define the gateway";
        public const string getCreditCardInfo = "Defining gateway for current credit card";
        public const string getCreditCartInfoComplete = "Gateway call complete";
        public const string setEntityData = "Saving response data to credit card record";
        public const string entityFieldsAreMissing = "Credit card fields are missing; nothing was sent to the gateway";
    }
}
