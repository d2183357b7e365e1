/*
 * Holds one credit card record in memory: the card data, the billing person and address, the
 * gateway choice, the token values and the fields of a transaction. Every property reads and
 * writes its own private field with no checks, so any value is kept exactly as given, including
 * null, empty or out-of-range ones. Callers either use the empty constructor and set properties
 * one at a time, or pass the seven core card values to the second constructor and set the rest
 * afterwards.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;

using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;

public class CreditCardRecordItem
{
    /// <summary>
    /// Links to the account record the card belongs to. An EntityReference carries a logical name
    /// and an id, not the record's data.
    /// </summary>
    private EntityReference parentAccount;
    /// <summary>
    /// Works like the account link but for a contact record. Nothing here requires exactly one of
    /// the two to be set.
    /// </summary>
    private EntityReference parentContact;
    private string cardNumber;
    private string nameOnCard;
    /// <summary>
    /// Month and year are plain ints with no range check, so unset ones stay 0 and a value such as
    /// 13 is stored as is.
    /// </summary>
    private int expirationMonth;
    private int expirationYear;
    private string ccv;
    private string firstName;
    private string lastName;
    private string phoneNumber;
    private string email;
    private string address1;
    private string address2;
    private string city;
    private string state;
    private string zipCode;
    private string country;
    /// <summary>
    /// If never assigned, this holds the enum's zero value, whether or not a named gateway has that
    /// value.
    /// </summary>
    private CreditCardGatewaysEnum selectedGateway;
    /// <summary>
    /// Stays false until a caller sets it. Nothing in this class sets it from the token fields.
    /// </summary>
    private bool isValidToken;
    /// <summary>
    /// Three separate token strings. The class does not derive one from another, so each must be
    /// set on its own.
    /// </summary>
    private string customerToken;
    private string token;
    private string encryptedToken;
    private string cardStatus;
    private string maskedCardDigits;
    private string company;
    private string contact;
    private string transactionId;
    private string currency;
    private string description;

    public EntityReference ParentAccount
    {
        get => this.parentAccount;
        set => this.parentAccount = value;
    }

    public EntityReference ParentContact
    {
        get => this.parentContact;
        set => this.parentContact = value;
    }

    public string CardNumber
    {
        get => this.cardNumber;
        set => this.cardNumber = value;
    }

    public string NameOnCard
    {
        get => this.nameOnCard;
        set => this.nameOnCard = value;
    }

    public int ExpirationMonth
    {
        get => this.expirationMonth;
        set => this.expirationMonth = value;
    }

    public int ExpirationYear
    {
        get => this.expirationYear;
        set => this.expirationYear = value;
    }

    public string CCV
    {
        get => this.ccv;
        set => this.ccv = value;
    }

    public string FirstName
    {
        get => this.firstName;
        set => this.firstName = value;
    }

    public string LastName
    {
        get => this.lastName;
        set => this.lastName = value;
    }

    public string PhoneNumber
    {
        get => this.phoneNumber;
        set => this.phoneNumber = value;
    }

    public string Email
    {
        get => this.email;
        set => this.email = value;
    }

    public string Address1
    {
        get => this.address1;
        set => this.address1 = value;
    }

    public string Address2
    {
        get => this.address2;
        set => this.address2 = value;
    }

    public string City
    {
        get => this.city;
        set => this.city = value;
    }

    public string State
    {
        get => this.state;
        set => this.state = value;
    }

    public string ZipCode
    {
        get => this.zipCode;
        set => this.zipCode = value;
    }

    public string Country
    {
        get => this.country;
        set => this.country = value;
    }

    public CreditCardGatewaysEnum SelectedGateway
    {
        get => this.selectedGateway;
        set => this.selectedGateway = value;
    }

    public bool IsValidToken
    {
        get => this.isValidToken;
        set => this.isValidToken = value;
    }

    public string CustomerToken
    {
        get => this.customerToken;
        set => this.customerToken = value;
    }

    public string Token
    {
        get => this.token;
        set => this.token = value;
    }

    public string EncryptedToken
    {
        get => this.encryptedToken;
        set => this.encryptedToken = value;
    }

    public string CardStatus
    {
        get => this.cardStatus;
        set => this.cardStatus = value;
    }

    public string MaskedCardDigits
    {
        get => this.maskedCardDigits;
        set => this.maskedCardDigits = value;
    }

    public string Company
    {
        get => this.company;
        set => this.company = value;
    }

    public string Contact
    {
        get => this.contact;
        set => this.contact = value;
    }

    public string TransactionId
    {
        get => this.transactionId;
        set => this.transactionId = value;
    }

    public string Currency
    {
        get => this.currency;
        set => this.currency = value;
    }

    public string Description
    {
        get => this.description;
        set => this.description = value;
    }

    /// <summary>
    /// Leaves every field at its default: strings are null, month and year are 0 and the flag is
    /// false.
    /// </summary>
    public CreditCardRecordItem()
    {

    }

    /// <summary>
    /// Sets only these seven values, and it does so through the property setters. Name parts,
    /// contact details, gateway, token and transaction fields stay at their defaults. For example,
    /// passing expMonth 4 and expYear 27 stores exactly 4 and 27, with no widening of a two-digit
    /// year.
    /// </summary>
    public CreditCardRecordItem(string cardNumber, string nameOnCard, int expMonth, int expYear, string ccv, string address1, string zipCode)
    {
        this.CardNumber = cardNumber;
        this.NameOnCard = nameOnCard;
        this.ExpirationMonth = expMonth;
        this.ExpirationYear = expYear;
        this.CCV = ccv;
        this.Address1 = address1;
        this.ZipCode = zipCode;
    }
}
