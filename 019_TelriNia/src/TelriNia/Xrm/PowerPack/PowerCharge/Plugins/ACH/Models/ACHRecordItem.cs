/*
 * Gathers in one mutable object the details of a bank account for ACH use: the Dataverse records
 * it belongs to, account and routing numbers, holder name and address, the chosen gateway, and the
 * token and verification results. Every member is an auto-property with no validation, so any
 * string can be null or empty and callers must check what they need. An empty constructor serves
 * object initializers, and a second one fills five fields.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;
using System;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models
{
    public class ACHRecordItem 
    {

        /// <summary>
        /// References to the owning account and contact records; either may be left null.
        /// </summary>
        public EntityReference ParentAccount { get; set; }
        public EntityReference ParentContact { get; set; }
        public String AccountNumber { get; set; }
        public String RoutingNumber { get; set; }
        public ACHType AccountType { get; set; }
        public String AccountName { get; set; }
        public String AccountCountry { get; set; }
        public String BankName { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public String PhoneNumber { get; set; }
        public String Email { get; set; }
        public String Address1 { get; set; }
        public String Address2 { get; set; }
        public String City { get; set; }
        public String State { get; set; }
        public String ZipCode { get; set; }
        public String Country { get; set; }

        public ACHGatewaysEnum SelectedGateway { get; set; }
        /// <summary>
        /// IsValidToken and IsVerified stay false until something assigns them.
        /// </summary>
        public Boolean IsValidToken { get; set; }
        public string CustomerToken { get; set; }
        public string Token { get; set; }
        public String EncryptedToken { get; set; }
        public String AccountStatus { get; set; }
        public String Company { get; set; }
        public String Contact { get; set; }
        public String TransactionId { get; set; }
        public String Currency { get; set; }
        public String Description { get; set; }
        public String Verify { get; set; }
        /// <summary>
        /// The two verification amounts are kept as strings, so no numeric parsing or range check
        /// happens here.
        /// </summary>
        public String VerifyAmount1 { get; set; }
        public String VerifyAmount2 { get; set; }
        public Boolean IsVerified { get; set; }

        /// <summary>
        /// Leaves every property at its default: null strings, false flags and the zero value of
        /// each enum.
        /// </summary>
        public ACHRecordItem() { }

        public ACHRecordItem(String accountNumber, String routingNumber, String accountName, int expMonth, int expYear, String ccv,
            String address1, String zipCode)
        {
            // Only account number, name, routing number, first address line and zip code are set
            // here; all other properties keep their defaults.
            AccountNumber = accountNumber;
            AccountName = accountName;
            RoutingNumber = routingNumber;
            Address1 = address1;
            ZipCode = zipCode;
        }
    }
}
