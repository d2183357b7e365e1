namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Resx
{
    /// <summary>
    /// HelcimCreditCardHelper's texts: the gateway's addresses, form fields (each with its separator and "="),
    /// request and reply names, values, and the helper's log and error messages. The compared values are in lower
    /// case, as the helper compares them with lower-cased input.
    /// </summary>
    public static class TelriNiaXrmHelperCreditCardResx
    {
        // Gateway, modes and requests
        public const string URL_PRODUCTION = "https://secure.myhelcim.com/api/";
        public const string URL_TESTING = "https://secure.myhelcim.com/api/";
        public const string Cert_USAePay = "legacy";
        public const string XRM_TXSTAGE = "test";
        public const string XRM_TESTMODE = "test";
        public const string REQ_CONTENT_TYPE = "application/x-www-form-urlencoded";
        public const string REQ_ADD_CUST_V1 = "addCustomer";
        public const string REQ_UPD_CUST_V1 = "updateCustomer";
        public const string ACTION_UPDATE_CUSTOMER = "updatecustomer";
        public const string REQ_ADD_CUST = "customer";
        public const string REQ_ADD_CARD = "card";
        public const string REQ_SALE = "purchase";
        public const string REQ_REFUND = "refund";
        public const string ACTION_REFUND = "refund";
        public const string REQ_PAYMENT_PROFILE = "purchase";
        public const string REQ_TRANSACTION_REFUND = "refund";

        // Form fields
        public const string Param_AccountID = "&accountId=";
        public const string Param_ApiToken = "&apiToken=";
        public const string Param_AccountType = "&action=";
        public const string Param_Transaction_Type = "&transactionType=";
        public const string Param_Command = "&command=";
        public const string Param_CustomerID = "&customerCode=";
        public const string Param_Company = "&businessName=";
        public const string Param_ContactName = "&contactName=";
        public const string Param_Firstname = "&cardHolderName=";
        public const string Param_Address = "&billing_street1=";
        public const string Param_Address2 = "&billing_street2=";
        public const string Param_City = "&billing_city=";
        public const string Param_Province = "&billing_province=";
        public const string Param_Country = "&billing_country=";
        public const string Param_Zip = "&billing_postalCode=";
        public const string Param_Phone = "&billing_phone=";
        public const string Param_Email = "&billing_email=";
        public const string Param_CardNumber = "&cardNumber=";
        public const string Param_CardHolderName = "&cardHolderName=";
        public const string Param_CardHolderAddress = "&cardHolderAddress=";
        public const string Param_CardHolderZip = "&cardHolderPostalCode=";
        public const string Param_CVV2 = "&cardCVV=";
        public const string Param_CardExpiration = "&cardExpiry=";
        public const string Param_CardRefId = "&cardToken=";
        public const string Param_Card_F4L4 = "&cardF4L4=";
        public const string Param_Card_Last4Digits = "&cardF4L4=";
        public const string Param_OrderNumber = "&orderNumber=";
        public const string Param_Amount = "&amount=";
        public const string Param_PaymentMethod = "&paymentMethod=";
        public const string Param_SaveCustomer = "&customerSave=";
        public const string Param_Post_Rules = "&test=";
        public const string Param_Legacy_AccountID = "&accountId=";
        public const string Param_Legacy_ApiToken = "&token=";
        public const string Param_Legacy_CVV2 = "&cvv=";
        public const string Param_Legacy_CardExpiration = "&expiry=";
        public const string Param_Format_Days = "00";
        public const string Param_Format_Currency = "{0:0.00}";

        // Values
        public const string VALUE_TRUE = "1";
        public const string VALUE_FALSE = "0";
        public const string VALUE_BLANK = "";
        public const string VALUE_AUTH_AMOUNT = "0.00";

        // Replies
        public const string ResponseNode_Code = "response";
        public const string ResponseNode_ResultMessage = "responseMessage";
        public const string ResponseNode_CustomerCode = "customer/customerCode";
        public const string ResponseNode_CardToken = "card/cardToken";
        public const string ResponseNode_AVSResp = "transaction/avsResponse";
        public const string ResponseNode_OrderNum = "transaction/orderNumber";
        public const string ResponseNode_RefNum = "transaction/transactionId";
        public const string Key_Postreponse = "response";
        public const string Key_Message = "responseMessage";
        public const string Key_TransactionId = "transactionId";
        public const string Key_OrderNumber = "orderNumber";
        public const string Key_AvsResponse = "avsResponse";
        public const string Key_CardRefId = "cardToken";
        public const string FormLine_Return = "\r";

        // Separators
        public const string SEPERATOR_NEWLINE = "\n";
        public const string SEPERATOR_JOIN = "&";
        public const string SEPERATOR_SPACE = " ";
        public const string SEPERATOR_DASH = " - ";
        public const string SEPERATOR_OPEN_PAREN = " (";

        // Log texts
        public const string Gateway_Helcim = "Selected Gateway: Helcim";
        public const string Gateway_Helcim_Transaction = "Selected Gateway: Helcim, transaction";
        public const string Gateway_Response = "Gateway response received";
        public const string Existing_Gateway_Account = "Existing gateway customer used";
        public const string Info_Begin_Transaction = "Sending the request to the gateway";
        public const string Info_Post_String = "Post string: ";
        public const string Info_Post_Analysis = "Analysing the gateway's reply";
        public const string Info_Gateway_Profile = "Gateway profile: ";
        public const string Info_Transaction_Prefix = "Transaction: ";
        public const string Info_Update_Token_Seed = "The stored token was kept: ";
        public const string Info_Update_Token_Message = " (the card was not updated at the gateway)";
        public const string Message_Approved_Prefix = " - APPROVED: ";
        public const string Message_Declined_Prefix = " - DECLINED: ";
        public const string TRAC_BuildCustomerPost = "Building the customer post";
        public const string TRAC_BuildTransaction = "Building the transaction post";
        public const string TRAC_AppendPostString = "Post string built";
        public const string TRAC_FindCustomerResults = "Reading the customer reply";
        public const string TRAC_PostInitialResults = "Reading the token reply";
        public const string TRAC_TransactionResults = "Reading the transaction reply";
        public const string TRAC_MaskPostString = "Masking the post string";

        // Errors
        public const string Authentication_Required = "Unable to establish connection: the Helcim account, token, gateway and mode are required";
        public const string ERR_FIND_CUST = "unsuccessful token request";
        public const string Error_Unsuccessful_Create_Token = "Unsuccessful token request: ";
        public const string Error_Unsuccessful_Transaction = "Unsuccessful transaction: ";
        public const string Error_Add_Customer = "Error adding the customer: ";
        public const string Error_Authentication_Required = "The gateway did not answer the customer request";
        public const string Error_BuildCustomerPost = "Error building the customer post: ";
        public const string Error_BuildPostString = "Error building the post string: ";
        public const string Error_CreateToken = "Error creating the token: ";
        public const string Error_UpdateTokenDetails = "Error updating the token: ";
        public const string Error_CreditCardSale = "Error on the credit card sale: ";
        public const string Error_Refund = "Error on the refund: ";
        public const string Error_Create_Request = "Error on the token request: ";
        public const string Error_Create_Transaction = "Error on the transaction request: ";
        public const string Error_GatewayResponse_Invalid = "The gateway's reply could not be read";
        public const string Error_GatewayResponse_Null = "The gateway returned no reply";
        public const string Error_Gateway_Not_Supported = "Unsupported operation: the card's gateway is not Helcim";
        public const string Error_Gateway_Not_Supported_Transaction = "Unsupported transaction: the card's gateway is not Helcim";
        public const string Error_Invalid_URL = "The customer post could not be built";
        public const string Error_MaskPostString = "Error masking the post string: ";
        public const string Error_Null_PostString = "The transaction post could not be built";
        public const string Error_Previous_Transaction_Required = "A refund needs the previous transaction";
        public const string Error_Response = "Error reading the gateway's reply: ";
        public const string Error_Send_Response = "Error sending the request to the gateway";
        public const string Error_Transaction_Failed_PostString = "The transaction post failed";
        public const string Error_Transaction_Invalid = "The token post could not be built";
        public const string Error_Transaction_NULL = "Error building the transaction post: ";
        public const string Error_Transaction_Prefix = "Transaction error: ";
        public const string Error_Transaction_Response = "Error reading the transaction reply: ";
        public const string Error_Transaction_Response_Invalid = "The transaction reply could not be read";
    }
}
