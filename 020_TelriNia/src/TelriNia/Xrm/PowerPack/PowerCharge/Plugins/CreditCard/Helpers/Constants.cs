namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers
{
    /// <summary>
    /// The names and texts the card plug-ins and gateway helpers share: the parameter entity (settings, key rows and
    /// the licence key), the card and transaction fields, the masks, and the gateways' form fields. A form field
    /// carries its own separator and "=", as Utility.appendPostURL joins name and value as they stand.
    /// </summary>
    public static class Constants
    {
        // Parameter entity: one row a setting, read by Utility.getParameter (names in lower case).
        public const string PowerChargePowerParam = "powercharge_powerparam";
        public const string PowerParamName = "powercharge_name";
        public const string PowerParamValue = "powercharge_value";
        public const string NoParamFound = "{NOTFOUND}";
        public const string TooManyParamFound = "{MORETHANONE}";
        public const string PowerChargeEncryptionKey = "powercharge_encryption_key";
        public const string PowerChargeSignatureKey = "powercharge_signature_key";
        public const string PowerChargeExportedKey = "powercharge_exported_key";

        // Licence: the parameter row that holds the key, and the feature code LicenseKeyStatus checks.
        public const string RegistrationKeyName = "powercharge_registrationkey";
        public const string RegistrationPublicKey = "PowerCharge";

        // The key Utility.encryptRsa (called by nothing) encrypts with is not in the source.
        public const string modulus = "";
        public const string exponent = "";

        // Card fields.
        public const string FIELD_CreditCardNameOnCard = "powercharge_cardname";
        public const string FIELD_CreditCardNumber = "powercharge_cardnumber";
        public const string FIELD_CreditCardExpirationMonth = "powercharge_expirationmonth";
        public const string FIELD_CreditCardYear = "powercharge_expirationyear";
        public const string FIELD_CreditCardCVV = "powercharge_CCV";
        public const string FIELD_CreditCardContact = "powercharge_contactid";
        public const string FIELD_CreditCardAccount = "powercharge_accountid";
        public const string FIELD_CreditCardType = "powercharge_cardtype";
        public const string FIELD_CreditCardOwner = "ownerid";
        public const string FIELD_CreditCardCustomerToken = "powercharge_customertoken";
        public const string FIELD_CreditCardEncryptedToken = "powercharge_token";
        public const string FIELD_CreditCardIsValidToken = "powercharge_validtoken";
        public const string FIELD_CreditCardFirstName = "powercharge_firstname";
        public const string FIELD_CreditCardLastName = "powercharge_lastname";
        public const string FIELD_CreditCardAddress1 = "powercharge_address";
        public const string FIELD_CreditCardAddress2 = "powercharge_address2";
        public const string FIELD_CreditCardCity = "powercharge_city";
        public const string FIELD_CreditCardState = "powercharge_state";
        public const string FIELD_CreditCardZip = "powercharge_zipcode";
        public const string FIELD_CreditCardCountry = "powercharge_country";
        public const string FIELD_CreditCardPhoneNumber = "powercharge_phonenumber";
        public const string FIELD_CreditCardEmail = "powercharge_email";
        public const string Field_Last4 = "powercharge_last4";
        public const string FIELD_MESSAGE = "powercharge_message";

        // Transaction (card history) fields.
        public const string FIELD_RecordActive = "statuscode";
        public const string FIELD_TransactionStatus = "powercharge_transactionstatus";
        public const string FIELD_DuplicateTransaction = "powercharge_returnordernumber";
        public const string FIELD_TransactionID = "powercharge_transactionid";
        public const string FIELD_OrderNumber = "powercharge_ordernumber";
        public const string FIELD_TransactionDate = "powercharge_transactiondate";
        public const string FIELD_TransactionEnd = "powercharge_actualend";

        // Masks and messages.
        public const string cc_Mask = "XXXXXXXXXXXX";
        public const string ALLSTARS = "XXXXXXXXXX";
        public const string MSG_ENDeCRYPT = " | encrypted at ";
        public const string MSG_ENDeCRYPTended = ".";
        public const string FAKE_TX_ID = "N/A";

        // ePN: the operations (lower case) and the form fields of its transaction script.
        public const string EPN_CREATETOKEN = "createtoken";
        public const string EPN_UPDATETOKENPROFILE = "updatetokenprofile";
        public const string EPN_SALE = "sale";
        public const string EPN_REFUND = "return";
        public const string EPN_TRANSACTION_TYPE = "&HTML=";
        public const string EPN_TRANSACTION_TYPE_DESC = "No";
        public const string EPN_TRANSACTION_TYPE_CODE = "&TranType=";
        public const string EPN_TRANSACTION_CODE = "&Inv=";
        public const string EPN_USERID = "&ePNAccount=";
        public const string EPN_RESTRICTKEY = "&RestrictKey=";
        public const string EPN_FIRSTNAME = "&FirstName=";
        public const string EPN_LASTNAME = "&LastName=";
        public const string EPN_COMPANY = "&Company=";
        public const string EPN_TOKEN = "&TransID=";
        public const string EPN_CARD_NUM = "&CardNo=";
        public const string EPN_NEW_TOKEN = "New";
        public const string EPN_NEW_PROFILE_DESCRIPTION = "&Description=";
        public const string EPN_USERCHECK = "1";
        public const string EPN_CARD_CODE = "&CVV2Type=";
        public const string EPN_CARD_VALUE = "&CVV2=";
        public const string EPN_CARD_EXP_MONTH = "&ExpMonth=";
        public const string EPN_CARD_EXP_YEAR = "&ExpYear=";
        public const string EPN_BILLING_ADDRESS = "&Address=";
        public const string EPN_ADDR = "&Address=";
        public const string EPN_ZIP_CODE = "&Zip=";
        public const string EPN_ZIP = "&Zip=";
        public const string EPN_TOTAL = "&Total=";

        // Bambora: form fields of the transaction post.
        public const string BAMBORA_MERCHANT_ID = "&merchant_id=";
        public const string BAMBORA_CAN_TRANSACTION_USERNAME = "&username=";
        public const string BAMBORA_CAN_TRANSACTION_PASSWORD = "&password=";

        /// <summary>The order types BamboraGatewayClient is given (compared in lower case).</summary>
        public static class CreditCardTransactionType
        {
            public const string Update = "p";
            public const string UpdateIfChanged = "c";
            public const string Payment = "payment";
            public const string Refund = "r";
        }

        /// <summary>Bambora's operation and transaction types.</summary>
        public static class HostedProfileActions
        {
            public const string UPDATE = "M";
            public const string PAYMENT = "P";
            public const string REFUND = "R";
        }

        /// <summary>The status a Bambora profile request is sent with; an undefined operation sends none.</summary>
        public static class OperationStatus
        {
            public const string FALSE = "False";
            public const string FALSE_NOT_DEFINED = "False";
            public const string OPERATION_TYPE_NOT_DEFINED = "";
        }

        /// <summary>What Bambora's profile replies hold.</summary>
        public static class EncryptionResults
        {
            public const string BAMBORA_VALIDATION_ERROR = "responseCode=7";
            public const string BAMBORA_ERROR_CODE22 = "responseCode=22";
            public const string BAMBORA_ENCRYPTION_SUCCESS = "responseCode=1";
        }
    }
}
