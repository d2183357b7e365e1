// Stand-in for the Authorize.Net SDK (no registry serves it) and its payment gateway: the client classes that 018's
// plug-ins call, called members only. It reaches no network: one in-memory Customer Information Manager per
// service mode and merchant login keeps the customer and bank payment profiles it is sent and charges or refunds
// them, every answer computed from the request and what was stored before.
using System;
using System.Collections.Generic;
using System.Linq;
using AuthorizeNet.APICore;

namespace AuthorizeNet
{
    public class HttpXmlUtility
    {
        private readonly Merchant merchant;

        public HttpXmlUtility(ServiceMode mode, string apiLogin, string transactionKey)
        {
            merchant = Merchant.Of(mode, apiLogin, transactionKey);
        }

        public ANetApiResponse Send(ANetApiRequest request)
        {
            if (merchant == null)
            {
                var response = (ANetApiResponse)Activator.CreateInstance(Type.GetType(request.GetType().FullName.Replace("Request", "Response")));
                return Merchant.Answer(response, "E00007", "User authentication failed due to invalid authentication values.");
            }
            lock (merchant)
                switch (request)
                {
                    case createCustomerProfileRequest r: return merchant.Answer(r);
                    case updateCustomerProfileRequest r: return merchant.Answer(r);
                    case updateCustomerPaymentProfileRequest r: return merchant.Answer(r);
                    case createCustomerProfileTransactionRequest r: return merchant.Answer(r);
                    default: throw new NotSupportedException(request.GetType().Name + " is not answered by the gateway stand-in.");
                }
        }
    }

    public class CustomerGateway
    {
        private readonly Merchant merchant;

        public CustomerGateway(string apiLogin, string transactionKey, ServiceMode mode)
        {
            merchant = Merchant.Of(mode, apiLogin, transactionKey);
        }

        public Customer GetCustomer(string profileID)
        {
            Merchant.Profile stored;
            if (merchant == null || !merchant.Profiles.TryGetValue(profileID ?? string.Empty, out stored))
                throw new InvalidOperationException("E00040: The record cannot be found.");
            return new Customer
            {
                ProfileID = profileID,
                ID = stored.Customer.merchantCustomerId,
                Description = stored.Customer.description,
                Email = stored.Customer.email,
                PaymentProfiles = stored.Payments.Keys.Select(id => new PaymentProfile { ProfileID = id }).ToList()
            };
        }

        public bool DeleteCustomer(string profileID)
        {
            return merchant != null && merchant.Profiles.Remove(profileID ?? string.Empty);
        }
    }

    public class Customer
    {
        public string ProfileID { get; set; }
        public string ID { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public IList<PaymentProfile> PaymentProfiles { get; set; }
    }

    public class PaymentProfile
    {
        public string ProfileID { get; set; }
    }

    public class Address
    {
        public string Company { get; set; }
        public string First { get; set; }
        public string Last { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }

        public customerAddressType ToAPIType()
        {
            return Fill(new customerAddressType());
        }

        public customerAddressExType ToAPIExType()
        {
            return Fill(new customerAddressExType());
        }

        private T Fill<T>(T a) where T : customerAddressType
        {
            a.company = Company; a.firstName = First; a.lastName = Last; a.address = Street;
            a.city = City; a.state = State; a.zip = Zip; a.country = Country; a.phoneNumber = Phone;
            return a;
        }
    }

    /// <summary>An order charged to a stored customer payment profile.</summary>
    public class Order
    {
        public Order(string customerProfileID, string paymentProfileID, string shippingAddressProfileID)
        {
            CustomerProfileID = customerProfileID;
            PaymentProfileID = paymentProfileID;
            ShippingAddressProfileID = shippingAddressProfileID;
        }

        public string CustomerProfileID { get; set; }
        public string PaymentProfileID { get; set; }
        public string ShippingAddressProfileID { get; set; }
        public string InvoiceNumber { get; set; }
        public string PONumber { get; set; }
        public string Description { get; set; }
        public string CardCode { get; set; }
        public decimal Amount { get; set; }
        public decimal SalesTaxAmount { get; set; }
        public string SalesTaxName { get; set; }
        public decimal ShippingAmount { get; set; }
        public string ShippingName { get; set; }
        public bool? TaxExempt { get; set; }
        public bool? RecurringBilling { get; set; }
        public List<lineItemType> LineItems { get; } = new List<lineItemType>();
        public List<lineItemType> OrderLines => LineItems;

        /// <summary>What the customer pays: the amount with tax and shipping.</summary>
        public decimal Total => Amount + SalesTaxAmount + ShippingAmount;
    }

    public interface IGatewayResponse
    {
        bool Approved { get; }
        string ResponseCode { get; }
        string ReasonCode { get; }
        string Message { get; }
        string TransactionID { get; }
    }

    /// <summary>A transaction's outcome read from the fields of its direct response.</summary>
    public class GatewayResponse : IGatewayResponse
    {
        private readonly string[] fields;

        public GatewayResponse(string[] fields)
        {
            this.fields = fields;
        }

        public bool Approved => ResponseCode == "1";
        public string ResponseCode => fields[0];
        public string ReasonCode => fields[1];
        public string Message => fields[2];
        public string TransactionID => fields[3];
    }

    /// <summary>One merchant account of the in-memory gateway.</summary>
    internal class Merchant
    {
        private static readonly Dictionary<string, Merchant> merchants = new Dictionary<string, Merchant>();
        private static long lastId = 100000000;

        internal class Profile
        {
            public customerProfileBaseType Customer;
            public Dictionary<string, customerPaymentProfileType> Payments = new Dictionary<string, customerPaymentProfileType>();
        }

        internal readonly Dictionary<string, Profile> Profiles = new Dictionary<string, Profile>();
        // What is left to refund of each approved charge, by transaction id.
        private readonly Dictionary<string, decimal> refundable = new Dictionary<string, decimal>();

        internal static Merchant Of(ServiceMode mode, string login, string key)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(key)) return null;
            lock (merchants)
            {
                Merchant m;
                if (!merchants.TryGetValue(mode + "/" + login, out m)) merchants[mode + "/" + login] = m = new Merchant();
                return m;
            }
        }

        private static string NewId()
        {
            return System.Threading.Interlocked.Increment(ref lastId).ToString();
        }

        internal static T Answer<T>(T response, string code, string text) where T : ANetApiResponse
        {
            response.messages = new messagesType
            {
                resultCode = code.StartsWith("I") ? messageTypeEnum.Ok : messageTypeEnum.Error,
                message = new[] { new messagesTypeMessage { code = code, text = text } }
            };
            return response;
        }

        private static T NotFound<T>(T response) where T : ANetApiResponse
        {
            return Answer(response, "E00040", "The record cannot be found.");
        }

        internal ANetApiResponse Answer(createCustomerProfileRequest request)
        {
            var response = new createCustomerProfileResponse();
            var id = request.profile.merchantCustomerId;
            if (!string.IsNullOrEmpty(id) && Profiles.Values.Any(p => p.Customer.merchantCustomerId == id))
                return Answer(response, "E00039", "A duplicate record with ID " + id + " already exists.");
            var profile = new Profile { Customer = request.profile };
            foreach (var payment in request.profile.paymentProfiles ?? new customerPaymentProfileType[0])
                profile.Payments[NewId()] = payment;
            response.customerProfileId = NewId();
            response.customerPaymentProfileIdList = profile.Payments.Keys.ToArray();
            Profiles[response.customerProfileId] = profile;
            return Answer(response, "I00001", "Successful.");
        }

        internal ANetApiResponse Answer(updateCustomerProfileRequest request)
        {
            var response = new updateCustomerProfileResponse();
            Profile stored;
            if (!Profiles.TryGetValue(request.profile.customerProfileId ?? string.Empty, out stored)) return NotFound(response);
            stored.Customer = request.profile;
            return Answer(response, "I00001", "Successful.");
        }

        internal ANetApiResponse Answer(updateCustomerPaymentProfileRequest request)
        {
            var response = new updateCustomerPaymentProfileResponse();
            Profile stored;
            var id = request.paymentProfile.customerPaymentProfileId ?? string.Empty;
            if (!Profiles.TryGetValue(request.customerProfileId ?? string.Empty, out stored) || !stored.Payments.ContainsKey(id))
                return NotFound(response);
            stored.Payments[id] = request.paymentProfile;
            return Answer(response, "I00001", "Successful.");
        }

        internal ANetApiResponse Answer(createCustomerProfileTransactionRequest request)
        {
            var response = new createCustomerProfileTransactionResponse();
            var t = request.transaction.Item;
            Profile stored;
            if (!Profiles.TryGetValue(t.customerProfileId ?? string.Empty, out stored) || !stored.Payments.ContainsKey(t.customerPaymentProfileId ?? string.Empty))
            {
                response.directResponse = "3,40,The record cannot be found.,";
                return NotFound(response);
            }
            decimal left;
            var refund = t as profileTransRefundType;
            if (t.amount <= 0)
                response.directResponse = "3,5,A valid amount is required.,";
            else if (refund != null && (!refundable.TryGetValue(refund.transId ?? string.Empty, out left) || t.amount > left))
                response.directResponse = "3,54,The referenced transaction does not meet the criteria for issuing a credit.,";
            else
            {
                var transId = NewId();
                if (refund != null) refundable[refund.transId] -= t.amount;
                else refundable[transId] = t.amount;
                response.directResponse = "1,1,This transaction has been approved.," + transId;
            }
            return Answer(response, "I00001", "Successful.");
        }
    }
}
