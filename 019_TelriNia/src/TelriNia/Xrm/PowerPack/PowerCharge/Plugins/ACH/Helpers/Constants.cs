namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers
{
    /// <summary>
    /// The Stripe addresses, form fields and message texts of StripeAchHelper. Every error text holds ERROR, which the helper looks for in replies.
    /// </summary>
    public static class Constants
    {
        // Stripe API
        public const string STRIPE_TOKEN_URL = "https://api.stripe.com/v1";
        public const string STRIPE_CREATE_CUSTOMER_URL = STRIPE_TOKEN_URL + "/customers";
        public const string CUSTOMER_URL = STRIPE_CREATE_CUSTOMER_URL + "/";
        public const string SOURCES = "sources";
        public const string VERIFY_ACH = "/verify";
        public const string STRIPE_CHARGE_URL = "/v1/charges";
        public const string STRIPE_REFUND_URL = "/v1/refunds";

        // Form fields
        public const string SOURCE = "source";
        public const string DESCRIPTION = "description";
        public const string EMAIL = "email";
        public const string AMOUNTS = "amounts[]";
        public const string CUSTOMER = "customer";

        // Separators, codes and the placeholder of masked values
        public const string COMMA = ", ";
        public const string PERIOD = ".";
        public const string FORWARD_SLASH = "/";
        public const string STRING_PLACEHOLDER_TEXT = "xxxx";
        public const string SUCCESS = "SUCCESS";
        public const string ACH_FAILURE = "ACH_FAILURE";

        // Progress
        public const string STRIPE_GATEWAY_FOUND = "Stripe gateway found.";
        public const string TOKEN_CREATED = "Bank account token created.";
        public const string TOKEN_RECEIVED = "Bank account token received.";
        public const string TOKEN_RECEIVED_POPULATE = "Reply received, populating the response.";
        public const string TOKEN_CREATE_RESULT = "Token creation result: ";
        public const string TOKEN_DELETED = "Customer deleted at Stripe.";
        public const string CREATING_CUSTOMER = "Creating the customer.";
        public const string SENDING_CUSTOMER_REQUEST = "Sending the customer request.";
        public const string PARSING_CUSTOMER_RESPONSE = "Parsing the customer reply.";
        public const string CUSTOMER_CREATED = "Customer created.";
        public const string NEW_CUSTOMER_CREATED = "New customer created.";
        public const string CUSTOMER_FOUND = "Stored customer found, updating it.";
        public const string CUSTOMER_NOT_FOUND = "No stored customer, creating one.";
        public const string CUSTOMER_UPDATED = "Customer updated.";
        public const string BANK_ACCOUNT_CREATED = "Bank account created.";
        public const string BANK_ACCOUNT_TOKEN_CREATED = "Bank account token created. Verify the two micro-deposits to use it.";
        public const string SUCCESSFULLY_CREATED_TOKEN_ID = " Bank account token created.";
        public const string SUCCESSFULLY_UPDATED_CUSTOMER_ID = " Bank account verified.";
        public const string VERIFY_DEPOSITS = "Verifying the micro-deposits: ";
        public const string SENDING_CHARGE_REQUEST = "Sending the charge request.";
        public const string CHARGE_APPROVED = "Charge reply received.";
        public const string CHARGE_RECEIVED_POPULATE = "Charge reply received, populating the response.";
        public const string CHARGE_SUCCESS = "Charge succeeded: ";
        public const string REFUND_RESULTS = " RESULTS: Refund ";

        // Errors
        public const string ERROR = "ERROR";
        public const string CHARGE_ERROR = "ERROR: ";
        public const string CHARGE_FAILURE = "ERROR - Charge failed: ";
        public const string GATEWAY_NOT_SUPPORT = "ERROR: the selected gateway is not supported by the Stripe helper.";
        public const string ERROR_BUILDING_REQUEST = "ERROR building the token request.";
        public const string ERROR_BUILDING_CUSTOMER_REQUEST = "ERROR building the customer request.";
        public const string ERROR_NULL_NO_MORE = "ERROR: the gateway returned no reply.";
        public const string ERROR_CALLING_API = "ERROR calling the Stripe API: ";
        public const string TOKEN_ID_MISSING = "ERROR: the token reply holds no token id.";
        public const string CUSTOMER_ID_MISSING = "ERROR: the customer reply holds no customer id.";
        public const string ENCRYPTED_TOKEN_MISSING = "ERROR: the record holds no encrypted token.";
        public const string ACH_ACCOUNT_ID_MISSING = ": the record holds no bank account id to verify.";
        public const string ACH_NOT_RESPONDED_APPROVED = ": the gateway did not approve the request.";
        public const string ACH_BANK_INFO_ADD_ERROR = " ERROR adding the bank information: ";
        public const string COULD_NOT_CREATE_BANK_ACCOUNT = "the bank account could not be created.";
        public const string COULD_NOT_UPDATE_BANK = "ERROR: the bank account could not be verified. ";
        public const string BANK_INFO_UPDATE_ERROR = " ERROR verifying the bank information. ";
        public const string CHECK_YOUR_AMOUNTS = "Check the micro-deposit amounts.";
        public const string ERROR_CREATING_TOKEN = "ERROR creating the token: ";
        public const string ERROR_UPDATING_TOKEN = "ERROR updating the token: ";
        public const string ERROR_DELETING_TOKEN = "ERROR deleting the token: ";
        public const string ERROR_POPULATING_TOKEN = "ERROR reading the reply: ";
        public const string ERROR_POPULATING_CREATE_TOKEN = "ERROR reading the token reply: ";
        public const string ERROR_APPENDING_BANK = "ERROR building the customer form: ";
        public const string ERROR_APPENDING_TOKEN = "ERROR building the token form: ";
        public const string ERROR_APPENDING_CARD = "ERROR building the charge form: ";
        public const string ERROR_MASKING_DATA = "ERROR masking the request: ";
        public const string ACH_SALE_EXCEPTION = "ERROR on the ACH sale: ";
        public const string ACH_REFUND_EXCEPTION = "ERROR on the ACH refund: ";
    }
}
