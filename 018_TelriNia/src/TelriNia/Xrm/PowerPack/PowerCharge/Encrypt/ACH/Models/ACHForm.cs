/*
 * Carries what is entered for an ACH bank account, with no logic: the parent account or contact,
 * bank and gateway details, a token in plain and encrypted form, and the holder's name, address
 * and contact data. IsValidForm is a public field that starts false, and only the code that fills
 * the form changes it.
 */
using TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Encrypt.ACH.Models
{
    public class ACHForm
    {
        public EntityReference ParentAccount { get; set; }
        public EntityReference ParentContact { get; set; }
        public string NameOnAccount { get; set; }
        public string RoutingNumber { get; set; }
        public string AccountNumber { get; set; }
        public ACHType ACHType { get; set; }
        public Gateways_ACH ACHGateway {get; set;}
        public string BankName { get; set; }
        public string tokenEncrypted { get; set; }
        public string token { get; set; }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string PhoneNumber { get; set; }
        public string EmailAddress { get; set; }

        public bool IsValidForm = false;
    }
}
