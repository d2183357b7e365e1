// Stand-in for the Authorize.Net SDK (no registry serves it): the XML API types of AuthorizeNet.APICore that 018's
// plug-ins and 003's AuthorizeNetCardEncryptor build and read, called members only. The SDK's enums are built from 019 (src/AuthorizeNet).
namespace AuthorizeNet.APICore
{
    public abstract class ANetApiRequest
    {
    }

    public class ANetApiResponse
    {
        public string refId;
        public messagesType messages;
    }

    public class messagesType
    {
        public messageTypeEnum resultCode;
        public messagesTypeMessage[] message;
    }

    public class messagesTypeMessage
    {
        public string code;
        public string text;
    }

    public class customerAddressType
    {
        public string firstName, lastName, company, address, city, state, zip, country, phoneNumber;
    }

    public class customerAddressExType : customerAddressType
    {
    }

    public class bankAccountType
    {
        public bankAccountTypeEnum accountType;
        public bool accountTypeSpecified;
        public string routingNumber, accountNumber, nameOnAccount, bankName;
    }

    public class creditCardType
    {
        public string cardNumber, expirationDate, cardCode;
    }

    public class paymentType
    {
        public object Item;
    }

    public class customerPaymentProfileType
    {
        public customerAddressType billTo;
        public paymentType payment;
    }

    public class customerPaymentProfileExType : customerPaymentProfileType
    {
        public string customerPaymentProfileId;
    }

    public class customerProfileBaseType
    {
        public string merchantCustomerId, description, email;
    }

    public class customerProfileType : customerProfileBaseType
    {
        public customerPaymentProfileType[] paymentProfiles;
    }

    public class customerProfileExType : customerProfileBaseType
    {
        public string customerProfileId;
    }

    public class createCustomerProfileRequest : ANetApiRequest
    {
        public customerProfileType profile;
    }

    public class createCustomerProfileResponse : ANetApiResponse
    {
        public string customerProfileId;
        public string[] customerPaymentProfileIdList;
    }

    public class updateCustomerProfileRequest : ANetApiRequest
    {
        public customerProfileExType profile;
    }

    public class updateCustomerProfileResponse : ANetApiResponse
    {
    }

    public class updateCustomerPaymentProfileRequest : ANetApiRequest
    {
        public string customerProfileId;
        public customerPaymentProfileExType paymentProfile;
    }

    public class updateCustomerPaymentProfileResponse : ANetApiResponse
    {
    }

    public class createCustomerProfileTransactionRequest : ANetApiRequest
    {
        public profileTransactionType transaction;
    }

    public class createCustomerProfileTransactionResponse : ANetApiResponse
    {
        /// <summary>The transaction's outcome, comma-separated: response code, reason code, message, transaction id.</summary>
        public string directResponse;
    }

    public class profileTransactionType
    {
        public profileTransAmountType Item;
    }

    public class profileTransAmountType
    {
        public decimal amount;
        public string customerProfileId, customerPaymentProfileId;
        public orderExType order;
    }

    public class profileTransAuthCaptureType : profileTransAmountType
    {
        public string customerShippingAddressId, cardCode;
        public extendedAmountType tax, shipping;
        public lineItemType[] lineItems;
        public bool taxExempt, taxExemptSpecified, recurringBilling, recurringBillingSpecified;
    }

    public class profileTransRefundType : profileTransAmountType
    {
        public string transId;
    }

    public class orderExType
    {
        public string invoiceNumber, purchaseOrderNumber, description;
    }

    public class extendedAmountType
    {
        public decimal amount;
        public string name, description;
    }

    public class lineItemType
    {
    }
}
