/*
 * Supports a payment plugin that runs against the Xrm organization service. It reads encryption
 * and logging settings, checks card fields on a record, and collects a stored card's details,
 * decrypting its token with the configured key and IV strings. It picks a payment gateway from the
 * record's option value or, failing that, from configuration records, and can create a new default
 * configuration record along the way. It also posts form text to a gateway URL, reads a
 * transaction URL or ID from a linked payment record, and builds successful responses for
 * historical or zero-amount records without calling a gateway. getConfig must run before
 * getCardValues or getTransactionId, since the Rgb and Key it returns are what those methods pass
 * to decryptString.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using TelriNia.PowerCharge;
using TelriNia.PowerCharge.EncryptCreditCard.CreditCards;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using TelriNia.PowerCharge.EncryptCreditCard.CreditCards.Models;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Enums;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers
{
    using Models;

    /// <summary>
    /// The class has no fields, so an instance carries nothing from one call to the next. Every
    /// method works only from its arguments, and all logging goes through the Logs object the
    /// caller passes in.
    /// </summary>
    public class CreditCardHelper
    {
        public CreditCardHelper() { }

        /// <summary>
        /// Retrieves the Config Item configuration and encryption parameters
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        public Configuration getConfig(IOrganizationService service, Logs log)
        {
            Configuration config = new Configuration();
            // Rgb and Key are kept as plain strings here. encryptString and decryptString turn
            // each into ASCII bytes for the IV and key, so their lengths must be ones the
            // symmetric algorithm accepts, or creating the encryptor or decryptor throws.
            config.Rgb = Utility.getParameter("powercharge_rgb",service,log);
            config.Key = Utility.getParameter("powercharge_key",service, log);

            // Debug option to Log to trace table 
            string logType = Utility.getParameter("powercharge_logtype", service, log);
            // Only the exact texts "Debug" and "Quit on Error" switch debug on. Any other value,
            // including one with different casing or a missing parameter, leaves config.debug as
            // the Configuration constructor set it.
            if (logType == "Debug" || logType == "Quit on Error")
            {
                config.debug = true;
            }

            return config;
        }

        /// <summary>
        /// Retrieves the CreditCardRecord information
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Entity getPreImage(IExecutionContext context, ref bool abortPlugin, Logs log)
        {
            // When the image is missing, a new empty Entity is returned, so the result is never
            // null. Callers must test abortPlugin to tell success from failure.
            Entity returnEntity = new Entity();
            
            // Pre-Image is required
            if (context.PreEntityImages.Contains("CardPreImage") && context.PreEntityImages["CardPreImage"] != null)
                returnEntity = context.PreEntityImages["CardPreImage"];
            else
            {
                string message = "EXCEPTION: The plugin requires a Pre-Image that was not provided by the calling entity.";
                // abortPlugin is only ever set to true here and never reset, so a caller can pass
                // one flag through several checks and read it once at the end.
                abortPlugin = true;
                log.Forced(message);
            }
            return returnEntity;
        }

        /// <summary>
        /// Reads and validates the card values from the form
        /// </summary>
        /// <param name="card">The card item to fill</param>
        /// <param name="entity">The CreditCardRecord</param>
        /// <returns></returns>
        public bool getFormValues(CreditCardRecordItem card, Entity entity, Logs log)
        {
            try
            {
                // Checks run in a fixed order and the method returns false at the first failure,
                // after logging one reason. Fields already copied into card stay set, so a false
                // result can leave card partly filled.
                bool isValid = true;

                if (entity.Contains("powercharge_cardnumber"))
                {
                    card.CardNumber = Utility.GetAttributeValue_String("powercharge_cardnumber", entity);
                    // A number beginning with ten X characters is read as a masked value, meaning
                    // the stored card was not decrypted first. Such a record goes to the else
                    // branch below and is rejected without reading any other field.
                    if (!card.CardNumber.StartsWith("XXXXXXXXXX"))
                    {
                        if (entity.Contains("powercharge_cardname"))
                        {
                            card.NameOnCard = Utility.GetAttributeValue_String("powercharge_cardname", entity);
                        }
                        else { log.Forced("INVALID: powercharge_cardname attribute not found."); isValid = false; return isValid; }
                        if (entity.Contains("powercharge_expirationmonth"))
                        {
                            card.ExpirationMonth = Utility.GetAttributeValue_Int("powercharge_expirationmonth", entity);
                            // The month must lie between 1 and 12 inclusive, so 0 or 13 fails. The
                            // value from GetAttributeValue_Int goes through Convert.ToInt32 before
                            // each comparison.
                            if (Convert.ToInt32(card.ExpirationMonth) < 1 || Convert.ToInt32(card.ExpirationMonth) > 12)
                            {
                                log.Forced("INVALID: Expiration Month must be between 1-12");
                                isValid = false;
                                return isValid;
                            }
                        }
                        else { 
                            log.Forced("INVALID: powercharge_expirationmonth attribute not found."); 
                            isValid = false; 
                            return isValid; 
                        }
                        if (entity.Contains("powercharge_expirationyear"))
                        {
                            card.ExpirationYear = Utility.GetAttributeValue_Int("powercharge_expirationyear",entity);
                            // The stored year is read as two digits and given the first two digits
                            // of the current year as a prefix, so 27 becomes the current century
                            // followed by 27. The result must lie between the current year and
                            // fifty years ahead, and both ends are allowed.
                            string yearnow = DateTime.Now.Year.ToString();
                            string expyear = card.ExpirationYear.ToString();
                            expyear = yearnow.Substring(0, 2) + expyear;
                            if (Convert.ToInt32(yearnow) > Convert.ToInt32(expyear) || Convert.ToInt32(expyear) > DateTime.Now.AddYears(50).Year)
                            {
                                string message = "INVALID: Expiration Year ";
                                message += "must be between '";
                                message = message + DateTime.Now.Year.ToString() + "' and '" + DateTime.Now.AddYears(50).Year.ToString();
                                message += "'.";
                                log.Forced(message);
                                isValid = false; 
                                return isValid; 
                            }
                        } else { 
                            log.Forced("INVALID: powercharge_expirationyear attribute not found."); 
                            isValid = false; 
                            return isValid; 
                        }
                        // GetAttributeValue returns null when the record has no gateway, and
                        // reading Value then throws. The catch at the end logs the message and
                        // returns false, so a missing gateway also fails validation.
                        OptionSetValue gateway = entity.GetAttributeValue<OptionSetValue>("powercharge_gateway");
                        Int32 gatewayValue = gateway.Value;

                        // Address, zip code, CCV and the contact fields below are optional. When
                        // an attribute is absent, the field is set to String.Empty instead of
                        // being left unchanged, so values from an earlier call do not carry over.
                        if (entity.Contains("powercharge_address"))
                            card.Address1 = Utility.GetAttributeValue_String("powercharge_address", entity);
                        else { card.Address1 = String.Empty; }
                        
                        if (entity.Contains("powercharge_zipcode"))
                            card.ZipCode = Utility.GetAttributeValue_String("powercharge_zipcode", entity);
                        else { card.ZipCode = String.Empty; }
                        
                        if (entity.Contains("powercharge_CCV"))
                            card.CCV = Utility.GetAttributeValue_String("powercharge_CCV", entity);
                        else card.CCV = String.Empty;
                        
                        // A missing validtoken attribute counts as false, not as an error.
                        if (entity.Contains("powercharge_validtoken"))
                            card.IsValidToken = entity.GetAttributeValue<bool>("powercharge_validtoken");
                        else card.IsValidToken = false;

                        if (entity.Contains("powercharge_firstname"))
                            card.FirstName = Utility.GetAttributeValue_String("powercharge_firstname", entity);
                        else card.FirstName = String.Empty;
                        if (entity.Contains("powercharge_lastname"))
                            card.LastName = Utility.GetAttributeValue_String("powercharge_lastname", entity);
                        else card.LastName = String.Empty;
                        if (entity.Contains("powercharge_phonenumber"))
                            card.PhoneNumber = Utility.GetAttributeValue_String("powercharge_phonenumber", entity);
                        else card.PhoneNumber = String.Empty;
                        if (entity.Contains("powercharge_email"))
                            card.Email = Utility.GetAttributeValue_String("powercharge_email", entity);
                        else card.Email = String.Empty;
                        
                        if (entity.Contains("powercharge_address2"))
                            card.Address2 = Utility.GetAttributeValue_String("powercharge_address2", entity);
                        else card.Address2 = String.Empty;
                        if (entity.Contains("powercharge_city"))
                            card.City = Utility.GetAttributeValue_String("powercharge_city", entity);
                        else card.City = String.Empty;
                        if (entity.Contains("powercharge_state"))
                            card.State = Utility.GetAttributeValue_String("powercharge_state", entity);
                        else card.State = String.Empty;
                        if (entity.Contains("powercharge_country"))
                            card.Country = Utility.GetAttributeValue_String("powercharge_country", entity);
                        else card.Country = String.Empty;
                        if (entity.Contains("powercharge_customertoken"))
                            card.CustomerToken = Utility.GetAttributeValue_String("powercharge_customertoken", entity);
                        else card.CustomerToken = String.Empty;

                    }
                    else
                    {
                        log.Forced("INVALID: Credit Card record was not decrypted before calling this action. Re-Save the record using the form action button at the top of the page.");
                        isValid = false; return isValid;
                    }
                }
                else
                {
                    log.Forced("INVALID: Credit Card record was not retrieved - Card Reference attribute not found."); isValid = false;
                    return isValid;
                }
                log.Trace("GATEWAY: letting this function determine the form value gateway");
                
                // Reaching this line means every required field passed. The optional fields never
                // cause a false result.
                return isValid;
            }
            catch (Exception ex) { log.Forced(ex.Message); return false; }
        }
        
        /// <summary>
        /// This is a placeholder to determine what the form value is since we still don't know the gateway
        /// </summary>
        /// <param name="config"></param>
        /// <param name="card"></param>
        /// <param name="objCreditCard"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public CreditCardRecordItem getCardValues(CreditCardRecordItem card, Configuration config, Entity objCreditCard, IOrganizationService service, Logs log)
        {
            try
            {
                // Fills the card passed in, in place, and also returns it. Values come from the
                // stored card record, such as the one getReferencedCard retrieves, whose column
                // set includes every attribute read here. They overwrite whatever getFormValues
                // already put in the same fields.
                log.Trace("This has been moved until we know the actual gateway");
                if (objCreditCard.Contains("powercharge_cardname"))
                {
                    // A missing card name is logged as invalid but does not stop the method.
                    // NameOnCard keeps its earlier value, and the log messages below quote it.
                    card.NameOnCard = objCreditCard["powercharge_cardname"].ToString().Trim();
                    log.Trace("CARDNAME: " + card.NameOnCard);
                }
                else { log.Forced("INVALID: powercharge_cardname attribute not found."); }

                // Last four digits and customer token are optional. When they are absent, the
                // method logs and keeps the card's earlier values.
                if (objCreditCard.Contains("powercharge_last4"))
                {
                    card.MaskedCardDigits = objCreditCard["powercharge_last4"].ToString().Trim();
                }
                else
                {
                    log.Trace("NON-CRITICAL: No 'last 4' number specified.");
                }

                if (objCreditCard.Contains("powercharge_customertoken"))
                {
                    card.CustomerToken = objCreditCard["powercharge_customertoken"].ToString().Trim();
                    log.Trace("CUSTOMER TOKEN provided from stored card");
                }
                else
                {
                    log.Trace("NON-CRITICAL: Customer Token was not provided, trying alternates.");
                }

                if (objCreditCard.Contains("powercharge_token"))
                {
                    // The stored text stays in EncryptedToken and the decrypted text goes into
                    // Token, using the Rgb and Key from getConfig. If decryption throws, the catch
                    // at the end returns null.
                    card.EncryptedToken = objCreditCard["powercharge_token"].ToString().Trim();
                    card.Token = decryptString(card.EncryptedToken, config.Rgb, config.Key);
                    log.Trace("CARD TOKEN retrieved");
                }
                else
                {
                    // Without a stored token the method returns null, which is how it signals
                    // failure to the caller. The rest of the card is not read.
                    log.Forced("INVALID: '" + card.NameOnCard + "' Security Token attribute not found.");
                    return null;
                }

                // The indexer is used without a Contains check. A record lacking
                // powercharge_validtoken therefore throws and ends in the catch with null, while a
                // false flag returns null directly.
                card.IsValidToken = Convert.ToBoolean(objCreditCard["powercharge_validtoken"]);
                if (!card.IsValidToken)
                {
                    log.Forced("INVALID: '" + card.NameOnCard + "' invalid_token == false.");
                    return null;
                }

                // Missing expiration or billing values below are only logged and leave what card
                // already holds, for example values read by getFormValues. The int casts expect
                // the expiration attributes to hold integers; any other type throws into the
                // catch.
                log.Trace("BACKUP: Gathering backup values for card expiration and billing information.");
                // use these just in case the form simply isn't providing the information we need
                if (objCreditCard.Contains("powercharge_expirationmonth")) card.ExpirationMonth = (int)objCreditCard["powercharge_expirationmonth"];
                else
                {
                    log.Info("NON-CRITICAL: 'powercharge_expirationmonth' attribute not found, trying alternates.");
                }
                if (objCreditCard.Contains("powercharge_expirationyear")) card.ExpirationYear = (int)objCreditCard["powercharge_expirationyear"];
                else
                {
                    log.Info("NON-CRITICAL: 'powercharge_expirationyear' attribute not found, trying alternates.");
                }
                if (objCreditCard.Contains("powercharge_address")) card.Address1 = objCreditCard["powercharge_address"].ToString();
                else
                {
                    log.Info("NON-CRITICAL: 'powercharge_address' attribute not found.");
                }

                if (objCreditCard.Contains("powercharge_address2")) card.Address2 = objCreditCard["powercharge_address2"].ToString();

                if (objCreditCard.Contains("powercharge_zipcode")) card.ZipCode = objCreditCard["powercharge_zipcode"].ToString();
                else
                {
                    log.Info("NON-CRITICAL: 'powercharge_zipcode' attribute not found.");
                }

                // Company takes the linked contact's full name. Without a contact it falls back to
                // NameOnCard, but only when that is not blank; otherwise Company stays as it was.
                if (objCreditCard.Contains("powercharge_contactid"))
                {
                    EntityReference contact =(EntityReference)objCreditCard["powercharge_contactid"];
                    ColumnSet attributes = new ColumnSet("fullname");
                    Entity contactDetail = service.Retrieve("contact", contact.Id, attributes);
                    card.Company = contactDetail["fullname"].ToString();
                }
                else
                {
                     if(!String.IsNullOrWhiteSpace(card.NameOnCard)) card.Company = card.NameOnCard;
                }

                // A second retrieve on the same contact fetches adx_identity_username into
                // Contact. The extra null check lets a contact attribute that is present but empty
                // skip the retrieve. With no contact, Contact keeps its earlier value.
                if (objCreditCard.Contains("powercharge_contactid") && objCreditCard["powercharge_contactid"] != null)
                {
                    EntityReference contact = (EntityReference)objCreditCard["powercharge_contactid"];
                    ColumnSet attributes = new ColumnSet("adx_identity_username");
                    Entity contactDetail = service.Retrieve("contact", contact.Id, attributes);
                    card.Contact = contactDetail.GetAttributeValue<string>("adx_identity_username");
                }
                
                log.Info("COMPLETE: Card info gathered");

                // Any exception above, whether from a retrieve, a cast or decryption, lands in the
                // catch. The catch logs one general message and returns null, so the caller cannot
                // tell which step failed.
                return card;
            }
            catch { log.Forced("EXCEPTION: Card information could not be gathered."); return null; }
        }

        /// <summary>
        /// Removes undesired characters from the string
        /// </summary>
        /// <param name="strPostURL"></param>
        /// <returns></returns>
        public string cleanPostString(string strPostURL, int gatewayValue)
        {
            String[] remove;
            // Each branch, the default included, removes the same two strings: spaces and single
            // quotes. The gateway value therefore does not change the result, and "a b'c" becomes
            // "abc". Spaces are removed from the whole string, field values included.
            switch (gatewayValue) {
                case (int)CreditCardGatewaysEnum.BrainTree:
                    remove = new string[] { " ", "'"};
                    break;
                case (int)CreditCardGatewaysEnum.ePN:
                    remove = new string[] { " ", "'"};
                    break;
                default:
                    remove = new string[] { " ", "'"};
                    break;
            }
            foreach (string replace in remove)
                strPostURL = Utility.ReplaceCharacters(strPostURL, replace, String.Empty);
            return strPostURL;
        }

        /// <summary>
        /// Sends the secure information to the payment gateway
        /// </summary>
        /// <param name="strPost"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public string sendPOST(string strPost, string url, Logs log)
        {
            log.Trace("Sending HTTP POST / GET Request.");
            try
            {
                string results = String.Empty;
				// SecurityProtocol is a ServicePointManager setting for the whole application
				// domain. Assigning it changes every later request made in the process, not only
				// this one.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(url);
                objRequest.Method = "POST";
                objRequest.ContentType = "application/x-www-form-urlencoded";
                // Timeout is in milliseconds, so the request stream and response each get 30
                // seconds before a WebException ends in the catch.
                objRequest.Timeout = 30000;
                objRequest.KeepAlive = false;
                using (Stream requestStream = objRequest.GetRequestStream())
                {
                    // The body is encoded as ASCII, so any character outside that range is sent as
                    // a question mark.
                    byte[] bytes = Encoding.ASCII.GetBytes(strPost);
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }
                // GetResponse throws WebException for error status codes and timeouts, and the
                // catch turns that into null. A successful empty body returns an empty string, so
                // the two cases stay apart.
                using (WebResponse webResponse = objRequest.GetResponse())
                {
                    Stream responseStream = webResponse.GetResponseStream();
                    Encoding encode = System.Text.Encoding.UTF8;
                    // The response is always decoded as UTF-8, whatever charset the server names.
                    StreamReader reader = new StreamReader(responseStream, encode);
                    results = reader.ReadToEnd();
                }
                return results;
            }
            catch (Exception ex)
            {
                log.Forced("EXCEPTION: (Error while sending payment info to payment gateway) " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Encrypts the string using the RGB and Key
        /// </summary>
        /// <param name="ClearText"></param>
        /// <param name="strRGB"></param>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public string encryptString(string ClearText, string strRGB, string strKey)
        {
            byte[] bClearText = Encoding.UTF8.GetBytes(ClearText);
            // SymmetricAlgorithm.Create() returns the platform's default symmetric algorithm with
            // its default mode and padding. decryptString makes the same call, so text encrypted
            // here can be read back there only with the same Rgb and Key strings.
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();
            MemoryStream msEncrypt = new MemoryStream();
            byte[] IV = System.Text.Encoding.ASCII.GetBytes(strRGB);
            byte[] bKey = System.Text.Encoding.ASCII.GetBytes(strKey);
            CryptoStream encStream = new CryptoStream(msEncrypt, sa.CreateEncryptor(bKey, IV), CryptoStreamMode.Write);
            encStream.Write(bClearText, 0, bClearText.Length);
            // Closing the CryptoStream writes the final padded block into msEncrypt. Reading the
            // array before Close would lose it. The Base64 result can then be stored as plain
            // text.
            encStream.Close();
            return Convert.ToBase64String(msEncrypt.ToArray());
        }

        /// <summary>
        /// Decrypts the string using the RGB and Key
        /// </summary>
        /// <param name="EncryptedText"></param>
        /// <param name="strRGB"></param>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public string decryptString(string EncryptedText, string strRGB, string strKey)
        {
            // FromBase64String throws FormatException for text that is not Base64. getCardValues
            // turns that into null, and getTransactionId catches it and keeps the stored text.
            byte[] bEncryptedText = Convert.FromBase64String(EncryptedText);
            MemoryStream msDecrypt = new MemoryStream();
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();
            byte[] IV = System.Text.Encoding.ASCII.GetBytes(strRGB);
            byte[] bKey = System.Text.Encoding.ASCII.GetBytes(strKey);
            CryptoStream decStream = new CryptoStream(msDecrypt, sa.CreateDecryptor(bKey, IV), CryptoStreamMode.Write);
            decStream.Write(bEncryptedText, 0, bEncryptedText.Length);
            // Closing the stream finishes decryption and removes padding. Only then is msDecrypt
            // complete enough to read back as UTF-8 text.
            decStream.Close();
            return Encoding.UTF8.GetString(msDecrypt.ToArray());
        }

        /// <summary>
        /// Retrieves the order number for transaction (Assumed to be an existing transaction)
        /// </summary>
        /// <param name="config"></param>
        /// <param name="entity"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public string getOrderNumber(Configuration config, Entity entity, IOrganizationService service, Logs log)
        {
            // Looks only at the payment record that powercharge_activityid points to. Of the five
            // columns read, only powercharge_voided and powercharge_trxurl affect what is
            // returned.
            log.Info("Getting order number data...");
            try
            {
                string powerpayment = String.Empty;
                bool isVoid = false;
                string trxURL = String.Empty;
                string trxNumber = String.Empty;
                Guid activityId = new Guid();
                string encyptedtrxid = String.Empty;

                if (entity.Contains("powercharge_activityid"))
                {
                    EntityReference payment = (EntityReference)entity["powercharge_activityid"];
                    ColumnSet fields = new ColumnSet(new string[] {"powercharge_voided","powercharge_trxnumber","powercharge_trxurl","powercharge_ordernumber","powercharge_responsemessage"});
                    Entity objPayment = service.Retrieve("powercharge_payment", payment.Id, fields);

                    if (objPayment.Contains("powercharge_responsemessage"))
                    {
                        powerpayment = objPayment["powercharge_responsemessage"].ToString();
                    }
                    

                    if (objPayment.Contains("powercharge_voided"))
                        isVoid = Convert.ToBoolean(objPayment["powercharge_voided"]);
                    
                    if (objPayment.Contains("powercharge_trxnumber")) trxNumber = objPayment["powercharge_trxnumber"].ToString();
               
                    if (objPayment.Contains("powercharge_trxurl")) trxURL = objPayment["powercharge_trxurl"].ToString();

                    if (objPayment.Contains("powercharge_ordernumber")) encyptedtrxid = objPayment["powercharge_ordernumber"].ToString();
                    
                    // An unvoided payment, or one with no voided column, returns null. A voided
                    // one returns its powercharge_trxurl, or an empty string when that column is
                    // absent.
                    if (!isVoid)
                    {
                        string warning = "WARNING: " + powerpayment + "  VOIDED = ";
                        return null;
                    }
                    else
                    {
                        activityId = payment.Id;
                        return trxURL;
                    }
                    
                }
                else
                {
                    // Without the activity lookup there is no payment to read, so the method logs
                    // and returns null. A failing retrieve also ends in null, through the catch.
                    log.Forced("EXCEPTION: No Ordernumber,TrxID found. Void Activity ID = powercharge_activityid");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Forced("EXCEPTION: OrderNumber ERROR: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Gets the transaction ID for a transaction (assumed to be an existing transaction)
        /// </summary>
        /// <param name="config"></param>
        /// <param name="entity"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public string getTransactionId(Configuration config, Entity entity, IOrganizationService service, Logs log)
        {
            // Reads the same payment record and follows the same voided rule as getOrderNumber.
            // The difference is that it returns the decrypted order number instead of the
            // transaction URL.
            log.Info("Getting transaction ID data...");
            try
            {
                string powerpayment = String.Empty;
                bool isVoid = false;
                string trxURL = String.Empty;
                string trxNumber = String.Empty;
                Guid activityId = new Guid();
                string encyptedtrxid = String.Empty;

                if (entity.Contains("powercharge_activityid"))
                {
                    EntityReference payment = (EntityReference)entity["powercharge_activityid"];
                    ColumnSet fields = new ColumnSet(new string[] { "powercharge_voided", "powercharge_trxnumber", "powercharge_trxurl", "powercharge_ordernumber", "powercharge_responsemessage" });
                    Entity objPayment = service.Retrieve("powercharge_payment", payment.Id, fields);
                    if (objPayment.Contains("powercharge_responsemessage")) powerpayment = objPayment["powercharge_responsemessage"].ToString();
                    if (objPayment.Contains("powercharge_voided")) isVoid = Convert.ToBoolean(objPayment["powercharge_voided"]);
                    if (objPayment.Contains("powercharge_trxnumber")) trxNumber = objPayment["powercharge_trxnumber"].ToString();
                    if (objPayment.Contains("powercharge_trxurl")) trxURL = objPayment["powercharge_trxurl"].ToString();
                    if (objPayment.Contains("powercharge_ordernumber")) encyptedtrxid = objPayment["powercharge_ordernumber"].ToString();

                    if (!isVoid)
                    {
                        string warning = "WARNING: " + powerpayment + "  VOIDED = ";
                        return null;
                    }
                    else
                    {
                        activityId = payment.Id;                        
                        // The stored order number is decrypted with the configured Rgb and Key. If
                        // decryption fails for any reason, the empty catch keeps the stored text
                        // as it is and goes on.
                        try
                        {
                            encyptedtrxid = decryptString(encyptedtrxid, config.Rgb, config.Key);
                        }
                        catch (Exception) { }
                        // Everything up to and including the first colon is dropped, so
                        // "abc:12345" yields "12345". Text with no colon, an empty string
                        // included, is returned whole.
                        if (encyptedtrxid.Contains(":"))
                        {
                            int pos = encyptedtrxid.IndexOf(":");
                            pos++;
                            encyptedtrxid = encyptedtrxid.Substring(pos);
                        }
                        return encyptedtrxid;
                    }
                }
                else
                {
                    log.Forced("EXCEPTION: No Ordernumber,TrxID found. Void Activity ID = powercharge_activityid");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Forced("EXCEPTION: TrxNumber ERROR: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Determine which gateway has been specified for this transaction
        /// </summary>
        /// <param name="entity">The CreditCardRecord</param>
        /// <returns></returns>
        public PaymentGateway DefineGateway(Entity entity, IOrganizationService service, Logs log)
        {
            // Starts from a new PaymentGateway. When powercharge_gateway is absent, or holds a
            // value that no case lists, that object is returned as its constructor left it.
            PaymentGateway gateway = new PaymentGateway();
            if (entity.Contains("powercharge_gateway"))
            {
                OptionSetValue option_gateway = entity.GetAttributeValue<OptionSetValue>("powercharge_gateway");
                log.Trace("GATEWAY: Incoming Gateway Value found.");
                switch (option_gateway.Value)
                {
                    // SelectGateway is recorded as the result with no lookup and no trace line.
                    case (int)CreditCardGatewaysEnum.SelectGateway:
                        gateway.gatewayName = CreditCardGatewaysEnum.SelectGateway.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.SelectGateway;
                        break;
                    // Case labels in a switch must differ, so none of the enum members listed here
                    // equals 100000000. That value starts the configuration lookup in
                    // getDefaultGateway, which may write powercharge_gateway back into entity. It
                    // may also return null, so DefineGateway can return null as well.
                    case 100000000:
                        log.Trace("No defined gateway has been found on the Credit Card form. Searching PowerCharge Configurations for Gateways.");
                        gateway = getDefaultGateway(entity, gateway, service, log);
                        break;
                    case (int)CreditCardGatewaysEnum.AuthorizeNet:
                        gateway.gatewayName = CreditCardGatewaysEnum.AuthorizeNet.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.AuthorizeNet;
                        log.Trace("GATEWAY: gateway = AuthorizeNet");
                        break;
                    case (int)CreditCardGatewaysEnum.Helcim:
                        gateway.gatewayName = CreditCardGatewaysEnum.Helcim.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.Helcim;
                        log.Trace("GATEWAY: gateway = Helcim");
                        break;
                    case (int)CreditCardGatewaysEnum.Bambora:
                        gateway.gatewayName = CreditCardGatewaysEnum.Bambora.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.Bambora;
                        log.Trace("GATEWAY: gateway = Bambora");
                        break;
                    // Unlike its neighbours, this case writes no trace line. BrainTree can only
                    // come from the record's own option value, because GetPaymentGateway has no
                    // name that maps to it.
                    case (int)CreditCardGatewaysEnum.BrainTree:
                        gateway.gatewayName = CreditCardGatewaysEnum.BrainTree.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.BrainTree; 
                        break;
                    case (int)CreditCardGatewaysEnum.ePN:
                        gateway.gatewayName = CreditCardGatewaysEnum.ePN.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.ePN;
                         log.Trace("GATEWAY: gateway = ePN");
                        break;
                    case (int)CreditCardGatewaysEnum.Stripe:
                        gateway.gatewayName = CreditCardGatewaysEnum.Stripe.ToString();
                        gateway.gatewayValue = (int)CreditCardGatewaysEnum.Stripe;
                        log.Trace("GATEWAY: gateway = Stripe");
                        break;
                }
            }
            return gateway;
        }

        /// <summary>
        /// Gets the CreditCard record based on in the parent Payment record
        /// </summary>
        /// <param name="card">Credit Card item</param>
        /// <param name="entity">Payment</param>
        /// <param name="service">Organization Service</param>
        /// <param name="log">Logging class</param>
        /// <returns></returns>
        public Entity getReferencedCard(CreditCardRecordItem card, Entity entity, IOrganizationService service, Logs log)
        {
            EntityReference referencedCard = new EntityReference();
            Entity objCreditCard = new Entity();
            try
            {
                // Without the card reference lookup, the method logs and returns null before any
                // retrieve.
                if (!entity.Contains("powercharge_cardreferenceid"))
                {
                    log.Forced("EXCEPTION : Doesn't have card reference attribute.");
                    return null;
                }

                log.Trace("It has card reference attribute.");
                // The lookup is cast to EntityReference. A value of another type throws and ends
                // in the catch.
                referencedCard = (EntityReference)entity["powercharge_cardreferenceid"];

                ColumnSet attributes = new ColumnSet(new string[] { 
                    "powercharge_cardname", 
                    "powercharge_token", 
                    "powercharge_expirationmonth",
                    "powercharge_expirationyear", 
                    "powercharge_CCV", 
                    "powercharge_customertoken",  
                    "powercharge_encryptedtoken", 
                    "powercharge_gateway", 
                    "powercharge_validtoken",
                    "powercharge_last4", 
                    "powercharge_firstname", 
                    "powercharge_lastname", 
                    "powercharge_address", 
                    "powercharge_address2", 
                    "powercharge_city", 
                    "powercharge_state",
                    "powercharge_zipcode",
                    "powercharge_country", 
                    "powercharge_contactid",
                    "powercharge_phonenumber", 
                    "powercharge_email"
                });
                // The table comes from the lookup's own LogicalName, so the reference decides
                // which table is read. The column set covers every attribute getCardValues reads.
                objCreditCard = service.Retrieve(referencedCard.LogicalName, referencedCard.Id, attributes);

                log.Info("INFO: Credit Card Retrieved.");
                
                return objCreditCard;
            }
            catch
            {
                // Any exception in the try, including a failed retrieve, reaches this catch, which
                // logs its fixed message and returns null.
                log.Forced("Exception: It doesn't have card reference attribute.");
                return null;
            }
        }

        /// <summary>
        /// Determines the gateway from configuration details, 
        /// Creates a configuration item pointing to specified gateway
        /// </summary>
        /// <param name="service"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public PaymentGateway getDefaultGateway(Entity entity, PaymentGateway gateway, IOrganizationService service, Logs log)
        {
            // THIS WILL SERVE THE ROLE OF A FALLBACK IN THE EVENT THE GATEWAY IS NOT SPECIFIED ON THE CARD
            string strGateway = Utility.getParameter("powercharge_configuration",service, log);               // Let it get it from the blank default gateway configuration item
            // The powercharge_configuration parameter chooses one of three paths. "TELRINIA
            // NATIVE" finds the gateway from gateway configuration records. "INCOMING" reads the
            // mode of the TELRINIA NATIVE record. Any other value is taken as a gateway name.
            log.Info("setting the gateway by the default configuration");

            string transactiontype;
            if (strGateway == "TELRINIA NATIVE")
            {
                EntityCollection retrieveConfig = new EntityCollection();
                log.Trace("GATEWAY: No defined gateway has been found in the form - AS NATIVE. Searching TelriNia Configurations for Gateways.");

                // Each of the five named configuration records is looked up by name. The null
                // checks below leave out the ones that were not found, so the collection holds
                // between zero and five records.
                Entity epnConfig = Utility.getConfigRecord("ePN Configuration", service, log);
                Entity bamboraConfig = Utility.getConfigRecord("Bambora Configuration", service, log);
                Entity authorizeNetConfig = Utility.getConfigRecord("Auth.net Configuration", service, log);
                Entity helcimConfig = Utility.getConfigRecord("Helcim Configuration", service, log);
                Entity stripeConfig = Utility.getConfigRecord("Stripe Configuration", service, log);


                if (epnConfig != null) retrieveConfig.Entities.Add(epnConfig);
                if (authorizeNetConfig != null) retrieveConfig.Entities.Add(authorizeNetConfig);
                if (bamboraConfig != null) retrieveConfig.Entities.Add(bamboraConfig);
                if (helcimConfig != null) retrieveConfig.Entities.Add(helcimConfig);
                if (stripeConfig != null) retrieveConfig.Entities.Add(stripeConfig);

                // With exactly one record, the first word of its name is the gateway name.
                // "Auth.net Configuration" splits to "Auth.net", which GetPaymentGateway maps to
                // AuthorizeNet, and "ePN Configuration" gives "ePN", matched as "epn".
                if (retrieveConfig.Entities.Count == 1)
                {
                    string strgatway = retrieveConfig.Entities[0]["powercharge_name"].ToString();
                    string[] nameWords = strgatway.Split(' ');
                    gateway = GetPaymentGateway(nameWords[0], log);
                }
                else if (retrieveConfig.Entities.Count == 0)
                {
                    // With no records the method logs setup guidance and returns null. No
                    // configuration record is created and entity is left unchanged.
                    transactiontype = "GATEWAY EXCEPTION: This really shouldn't happen, because the platform creates a config on setup.\n";
                    transactiontype += "Go to the configurations, and save one of them, by adding a comma at the end of the description, that should\n";
                    transactiontype += "trigger the creation of a card.";
                    log.Forced(transactiontype);
                    return null;
                }
                else
                {
                    // With two or more records, the one Utility.getOldestRecord picks wins, and
                    // its name goes through the same first-word rule.
                    Entity AuthConfig = Utility.getOldestRecord(retrieveConfig);
                    string strgatway = AuthConfig["powercharge_name"].ToString();
                    string[] nameWords = strgatway.Split(' ');
                    gateway = GetPaymentGateway(nameWords[0], log);
                }

                log.Info("GATEWAY : Setting gateway for the default configuration check.");

                // Each pass through this branch creates one more powercharge_configuration record
                // named TELRINIA NATIVE. Its mode is the lowercased enum name, for example
                // "authorizenet", a form GetPaymentGateway accepts when the INCOMING branch reads
                // it back. gatewayName is read here, so this step needs the first word to have
                // been recognised.
                Entity autoCreate = new Entity("powercharge_configuration");
                autoCreate["powercharge_name"] = "TELRINIA NATIVE";
                autoCreate["powercharge_mode"] = gateway.gatewayName.ToLower();
                Guid returnguid = service.Create(autoCreate);
                log.Trace("GATEWAY: we created another default configuration record.");

                OptionSetValue gatewayValue = new OptionSetValue();
                gatewayValue.Value = gateway.gatewayValue;
                // The chosen value is written into the caller's entity object only. This method
                // does not save it, so it lasts only if the caller sends that entity on.
                entity["powercharge_gateway"] = gatewayValue;
            }
            else if (strGateway == "INCOMING") 
            {
                log.Trace("GATEWAY: Gateway supplied by caller.");
                // Reads the mode of a record found by the name TELRINIA NATIVE, the kind of record
                // the native branch creates. There is no catch here, so a missing record or mode
                // raises an exception to the caller.
                Entity config = Utility.getConfigRecord("TELRINIA NATIVE", service, log);
                string mode = config["powercharge_mode"].ToString();
                gateway = GetPaymentGateway(mode, log);
            }
            else
            {
                // Any other parameter value is itself the gateway name and is matched without
                // regard to case, so "Stripe" and "stripe" both select Stripe.
                gateway = GetPaymentGateway(strGateway, log);
            }
            string msg = "GATEWAY: setting gateway for the default configuration. We found: " + gateway.gatewayName.ToLower();
            log.Forced(msg);
            return gateway;
        }

        /// <summary>
        /// Determines if the plugin is to create a void transaction
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public bool isReturn(Entity entity, Logs log)
        {
            log.Trace("START: Check For Void Transaction.");

            bool isVoid = false;
            string strTransaction = string.Empty;
            // The indexer is used with no Contains check, so the attribute must be present. The
            // value counts as void only when its text is "yes" in any casing, or exactly "1".
            strTransaction = entity["powercharge_voided"].ToString(); 
            if (strTransaction.ToLower() == "yes" || strTransaction == "1")
            {
                strTransaction  = "Void";
                isVoid = true;
            }
            else
            {
                strTransaction = "";
            }
            return isVoid;
        }

        public TransactionResponse checkHistoricalRecord(Logs log)
        {
            // Builds a successful response without contacting any gateway. The order number is
            // empty, transactionID comes from Constants.FAKE_TX_ID, and transactionDate and
            // actualEnd both take the local time when this runs.
            TransactionResponse response = new TransactionResponse();
            log.Forced("POWERCORE: -- Plugin stopped the process because this is a historical record. HIST_RECORD = true --");

            response.isSuccessful = true;
            response.orderNumber = String.Empty;
            response.transactionID = Constants.FAKE_TX_ID;
            response.message = "POWERCORE: - Plugin stopped the process because this is a historical record. HIST_RECORD = true -";
            response.transactionDate = DateTime.Now;
            response.actualEnd = DateTime.Now;
            log.Forced("POWERCORE: Tansaction complete.");
            return response;
        }

        public TransactionResponse closeZeroTotal(Logs log)
        {
            // Has the same shape as checkHistoricalRecord and differs only in its message and in
            // writing one log line instead of two. It does not look at any amount itself; the
            // caller decides when to use it.
            TransactionResponse response = new TransactionResponse();
            response.isSuccessful = true;
            response.orderNumber = String.Empty;
            response.transactionID = Constants.FAKE_TX_ID;
            response.message = "POWERCORE: -- Plugin stopped the process because the amount of this record is zero. AmountExists = true --";
            response.transactionDate = DateTime.Now;
            response.actualEnd = DateTime.Now;
            log.Forced("POWERCORE: Transaction complete.");
            return response;
        }

        /// <summary>
        /// Returns the Payment Gateway identifier values
        /// </summary>
        /// <param name="gatewayName"></param>
        /// <returns></returns>
        private PaymentGateway GetPaymentGateway(string gatewayName, Logs log)
        {
            PaymentGateway gateway = new PaymentGateway();
            log.Info("setting gateway enumerations based on configuration item Mode settings.");
            // The name is lowercased before matching, so "Auth.net", "AuthorizeNet" and
            // "AUTHORIZENET" all select AuthorizeNet. gatewayName must not be null, since ToLower
            // is called on it.
            switch (gatewayName.ToLower())
            {
                case "authorizenet":
                case "auth.net":
                    gateway.gatewayName = CreditCardGatewaysEnum.AuthorizeNet.ToString();
                    gateway.gatewayValue = (int)CreditCardGatewaysEnum.AuthorizeNet;
                    break;
                case "helcim":
                    gateway.gatewayName = CreditCardGatewaysEnum.Helcim.ToString();
                    gateway.gatewayValue = (int)CreditCardGatewaysEnum.Helcim;
                    break;
                case "bambora":
                    gateway.gatewayName = CreditCardGatewaysEnum.Bambora.ToString();
                    gateway.gatewayValue = (int)CreditCardGatewaysEnum.Bambora;
                    break;
                case "epn":
                    gateway.gatewayName = CreditCardGatewaysEnum.ePN.ToString();
                    gateway.gatewayValue = (int)CreditCardGatewaysEnum.ePN;
                    break;
                case "stripe":
                    gateway.gatewayName = CreditCardGatewaysEnum.Stripe.ToString();
                    gateway.gatewayValue = (int)CreditCardGatewaysEnum.Stripe;
                    break;
                default:
                    // Names outside the five handled here, BrainTree included, are logged as a
                    // warning and give null instead of a default gateway. Callers that read
                    // gatewayName from the result need a recognised name.
                    log.Forced("WARNING: " + gatewayName.ToLower() + " is not a valid gateway");
                    return null;
            }

            return gateway;
        }
    }
}
