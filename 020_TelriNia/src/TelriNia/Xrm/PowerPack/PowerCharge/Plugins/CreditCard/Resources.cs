namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard
{
    /// <summary>
    /// Delete's names and messages: its message and input, the card entity and its fields, the log entity, the
    /// gateways' settings in the parameter entity, and its trace texts.
    /// </summary>
    public static class Resources
    {
        public const string MESSAGE_DELETE = "DELETE";
        public const string MESSAGE_PARAMS_TARGET = "Target";

        // Card
        public const string ENTITY_CREDITCARD = "pc_creditcard";
        public const string ENTITY_CREDITCARD_NAMEONCARD = "powercharge_cardname";
        public const string ENTITY_CREDITCARD_LASTFOURDIGITS = "powercharge_last4";
        public const string ENTITY_CREDITCARD_ENCRYPTED_TOKEN = "powercharge_token";
        public const string ENTITY_CREDITCARD_CARD_NUMBER = "powercharge_cardnumber";
        public const string ENTITY_CREDITCARD_EXPIRATION_MONTH = "powercharge_expirationmonth";
        public const string ENTITY_CREDITCARD_EXPIRATION_YEAR = "powercharge_expirationyear";
        public const string ENTITY_CREDITCARD_CCV = "powercharge_CCV";
        public const string ENTITY_CREDITCARD_WASSUCCESSFUL = "powercharge_validtoken";
        public const string ENTITY_CREDITCARD_CARDSTATUS = "powercharge_message";

        // Logs
        public const string ENTITY_POWERCHARGE_LOG = "pc_credit_card_logs";
        public const string ENTITY_POWERCHARGE_LOG_NAME = "pc_name";
        public const string ENTITY_POWERCHARGE_LOG_LOG_NAME = "pc_object_direction";
        public const string LOG_NAME_DELETE = "Delete";
        public const string LOG_TYPE_EXCEPTION = "forced";
        public const string LOG_TYPE_ALL = "all";

        // Settings
        public const string CONFIGURATION_DEBUG_LOGGING = "powercharge_debuglogging";
        public const string CONFIGURATION_STRIPE_TOKEN = "Stripe_Token";
        public const string CONFIGURATION_STRIPE_CUSTOMER_ID = "Stripe_Customer_ID";
        public const string CONFIGURATION_STRIPE_END_POINT = "Stripe_Endpoint";
        public const string CONFIGURATION_BLUEPAY_TOKEN = "Bluepay_Token";

        // Traces and messages
        public const string TRACE_TRACE_SERVICE_EMPTY = "No tracing service.";
        public const string TRACE_WRONG_ENTITY = "This plugin must be executed on the 'Credit Card' entity.";
        public const string TRACE_REGISTRATION_CHECK = "Checking for registration";
        public const string TRACE_ENCRYPTION_KEY_CHECK = "Checking for encryption keys";
        public const string TRACE_GENERIC_EXCEPTION = "Error on Plugin: {0}";
        public const string TRACE_SAVING_LOGS = "Saving logs";
        public const string TRACE_ERROR_LOGGING_SAVE = "Error saving logs: ";
        public const string TRACE_RETRIEVING_ATTRIBUTES = "Retrieving the credit card's attributes";
        public const string TRACE_UPDATE_WASSUCESSFUL = "Token profile removed at the gateway";
        public const string TRACE_UPDATE_CARDSTATUS = "Credit card deleted";
        public const string ERROR_SELECT_DEFAULT_SUCCESS = "No gateway token to remove for this card's gateway";
        public const string ERROR_SERVICE_UNAVAILABLE = "The gateway could not remove the token profile";
    }
}
