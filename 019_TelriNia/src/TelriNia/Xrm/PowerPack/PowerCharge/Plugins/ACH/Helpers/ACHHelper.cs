/*
 * Supplies the shared steps an ACH payment plugin runs against Dataverse records: it reads
 * settings and the pre-image, copies bank-account fields into an ACHRecordItem, resolves the
 * payment gateway, posts form-encoded requests, and encrypts or decrypts stored tokens. getConfig
 * loads the IV and key strings that getAccountValues and getTransactionId pass to decryptString,
 * so it has to run before any token is decrypted. Gateway resolution runs DefineGateway, then
 * getDefaultGateway, then DefaultGatewayAssignment, each turning a setting or option-set value
 * into a PaymentGateway. The helper keeps no state, and most methods log problems through Logs and
 * return null or false rather than throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;


namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers
{
    using Configuration = Models.Configuration;

    /// <summary>
    /// Holds no fields, so one instance can be shared and a new one can be created for each plugin
    /// run.
    /// </summary>
    public class ACHHelper
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ACHHelper"/> class.
        /// </summary>
        public ACHHelper()
        {}

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public Configuration getConfig(IOrganizationService service, Logs log)
        {
            // Reads three settings through Utility.getParameter. PCRGB becomes the IV string and
            // PCKey the key string, which are later fed to encryptString and decryptString.
            // PCLogLevel sets the debug flag.
            Configuration config = new Configuration();

            config.rgb = Utility.getParameter("PCRGB", service, log);
            config.key = Utility.getParameter("PCKey", service, log);
            string strLogLevel = Utility.getParameter("PCLogLevel", service, log);

            // Only the exact spellings Debug and debug turn debugging on. DEBUG, any other value,
            // or a missing setting leaves config.debug at its default.
            if (strLogLevel == "Debug" || strLogLevel == "debug")
            {
                config.debug = true;
            }

            return config;
        }

        /// <summary>
        /// Gets the pre image.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="abortPlugin">if set to <c>true</c> [abort plugin].</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public Entity getPreImage(IExecutionContext context, bool abortPlugin, Logs log)
        {
            // Starts with an empty Entity, so callers always get a non-null object. When the image
            // is missing, they receive this entity with no attributes.
            Entity preImage = new Entity();
            // The pre-image must be registered on the step under the alias ACH. A missing key and
            // a null image are handled the same way.
            if (context.PreEntityImages.Contains("ACH") && context.PreEntityImages["ACH"] != null)
                preImage = context.PreEntityImages["ACH"];
            else
            {
                string err = "No Pre ACH Image data passed in.";
                abortPlugin = true;
                log.Forced(err);
            }
            return preImage;
        }

        /// <summary>
        /// Gets the form values.
        /// </summary>
        /// <param name="achAccount">The ach account.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public bool getFormValues(ACHRecordItem achAccount, Entity entity, Logs log)
        {
            // Fills achAccount from a form entity and returns true when it holds enough data to go
            // on. Both pcharge_accountnumber and pcharge_routingnumber must be present, and the
            // branch then depends on whether either value starts with the literal text
            // ENCRYPTED_VALUE_PREFIX. Any exception is logged and turned into false. That includes
            // reading .Value on an absent pcharge_gateway, so that column must exist on the
            // plain-values path.
            try
            {
                bool retVal = true;
                if (entity.Contains("pcharge_accountnumber") && 
                    entity.Contains("pcharge_routingnumber"))
                {
                    achAccount.AccountNumber = Utility.GetAttributeValue_String("pcharge_accountnumber", entity);
                    achAccount.RoutingNumber = Utility.GetAttributeValue_String("pcharge_routingnumber", entity);
                    
                    // Both numbers must lack the prefix to take the plain-values path. Example:
                    // account 12345 with routing 021000021 fills the fields, while account
                    // ENCRYPTED_VALUE_PREFIX... with routing 021000021 goes to the verification
                    // check below.
                    if (!achAccount.AccountNumber.StartsWith("ENCRYPTED_VALUE_PREFIX") && !achAccount.RoutingNumber.StartsWith("ENCRYPTED_VALUE_PREFIX"))
                    {
                        // ACH Account values
                        if (entity.Contains("pcharge_account"))
                            achAccount.AccountName = Utility.GetAttributeValue_String("pcharge_account", entity);
                        else
                        {
                            log.Forced("No Account Name in the ACH Record...");
                            retVal = false;
                            return retVal;
                        }
                        // These two checks cannot fail here, because the outer condition already
                        // required both columns. They copy the same values a second time.
                        if (entity.Contains("pcharge_routingnumber"))
                            achAccount.RoutingNumber = Utility.GetAttributeValue_String("pcharge_routingnumber", entity);
                        else
                        {
                            log.Forced("No Routing Number in the ACH Record...");
                            retVal = false;
                            return retVal;
                        }
                        if (entity.Contains("pcharge_accountnumber"))
                            achAccount.AccountNumber = Utility.GetAttributeValue_String("pcharge_accountnumber", entity);
                        else
                        {
                            log.Forced("No Account Number in the ACH Record...");
                            retVal = false;
                            return retVal;
                        }

                        // common values
                        int achGateway = entity.GetAttributeValue<OptionSetValue>("pcharge_gateway").Value; 
                        
                        // From here on, optional text fields are reset to string.Empty when
                        // absent, so no earlier value on achAccount survives for them.
                        if (entity.Contains("pcharge_address"))
                            achAccount.Address1 = Utility.GetAttributeValue_String("pcharge_address", entity);
                        else
                        {
                            achAccount.Address1 = string.Empty;
                        }
                        if (entity.Contains("pcharge_zipcode"))
                            achAccount.ZipCode = Utility.GetAttributeValue_String("pcharge_zipcode", entity);
                        else
                        {
                            achAccount.ZipCode = string.Empty;
                        }
                        // AccountType, AccountCountry and Currency work differently: when their
                        // columns are absent, the properties keep whatever achAccount already
                        // held.
                        if (entity.Contains("pcharge_accounttype"))
                        {
                            OptionSetValue type = entity.GetAttributeValue<OptionSetValue>("pcharge_accounttype");
                            achAccount.AccountType = (ACHType)type.Value;
                        }
                        // Enum.GetName returns null when the option value has no member in
                        // CountryCodeEnum, so an unlisted country gives a null AccountCountry. The
                        // currency line behaves the same way with CurrenciesEnum.
                        if (entity.Contains("pcharge_accountcountry"))
                            achAccount.AccountCountry = Enum.GetName(typeof(CountryCodeEnum), entity.GetAttributeValue<OptionSetValue>("pcharge_accountcountry").Value);
                        if (entity.Contains("pcharge_currency"))
                            achAccount.Currency = Enum.GetName(typeof(CurrenciesEnum), entity.GetAttributeValue<OptionSetValue>("pcharge_currency").Value);

                        if (entity.Contains("pcharge_bankname"))
                            achAccount.BankName = Utility.GetAttributeValue_String("pcharge_bankname", entity);
                        else achAccount.BankName = string.Empty;

                        // A missing validity flag counts as a valid token, the same default
                        // getAccountValues uses.
                        if (entity.Contains("pcharge_istokenvalid"))
                            achAccount.IsValidToken = entity.GetAttributeValue<bool>("pcharge_istokenvalid");
                        else
                            achAccount.IsValidToken = true;

                        if (entity.Contains("pcharge_firstname"))
                            achAccount.FirstName = Utility.GetAttributeValue_String("pcharge_firstname", entity);
                        else
                            achAccount.FirstName = string.Empty;

                        if (entity.Contains("pcharge_lastname"))
                            achAccount.LastName = Utility.GetAttributeValue_String("pcharge_lastname", entity);
                        else
                            achAccount.LastName = string.Empty;

                        if (entity.Contains("pcharge_phonenumber"))
                            achAccount.PhoneNumber = Utility.GetAttributeValue_String("pcharge_phonenumber", entity);
                        else
                            achAccount.PhoneNumber = string.Empty;

                        if (entity.Contains("pcharge_email"))
                            achAccount.Email = Utility.GetAttributeValue_String("pcharge_email", entity);
                        else
                            achAccount.Email = string.Empty;

                        if (entity.Contains("pcharge_address2"))
                            achAccount.Address2 = Utility.GetAttributeValue_String("pcharge_address2", entity);
                        else
                            achAccount.Address2 = string.Empty;

                        if (entity.Contains("pcharge_city"))
                            achAccount.City = Utility.GetAttributeValue_String("pcharge_city", entity);
                        else
                            achAccount.City = string.Empty;

                        if (entity.Contains("pcharge_state"))
                            achAccount.State = Utility.GetAttributeValue_String("pcharge_state", entity);
                        else
                            achAccount.State = string.Empty;

                        if (entity.Contains("pcharge_country"))
                            achAccount.Country = Utility.GetAttributeValue_String("pcharge_country", entity);
                        else
                            achAccount.Country = string.Empty;

                        if (entity.Contains("pcharge_customertoken"))
                            achAccount.CustomerToken = Utility.GetAttributeValue_String("pcharge_customertoken", entity);
                        else
                            achAccount.CustomerToken = string.Empty;
                    }


                    else
                    {
                        // Reached when at least one number carries the prefix. The record is
                        // accepted only if Verify, VerifyAmount1 and VerifyAmount2 were already
                        // set on achAccount by the caller, because this method never fills them.
                        if (!string.IsNullOrEmpty(achAccount.Verify) &&
                            !string.IsNullOrEmpty(achAccount.VerifyAmount1) &&
                            !string.IsNullOrEmpty(achAccount.VerifyAmount2))
                            return true;

                        log.Forced(" Missing Checking Account/Routing Number or Payment Method ");
                        retVal = false;
                        return retVal;
                    }
                }
                else
                {
                    // If either number is missing, the method ends here with false and copies
                    // nothing else.
                    log.Forced("Missing Checking Account Information or Payment Method ");
                    retVal = false;
                    return retVal;
                }

                // Only the plain-values path reaches this point, and retVal is always still true
                // here.
                log.Trace("Gateway and Account Type validated...");
                return retVal;


            }

            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace as in sendPOST.
                log.Forced(ex.Message);
                return false;
            }

        }


        /// <summary>
        /// Gets the account values.
        /// </summary>
        /// <param name="achAccount">The ach account.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="objACHAccount">The object ACH account.</param>
        /// <param name="service">The service.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public ACHRecordItem getAccountValues(ACHRecordItem achAccount, Configuration config, Entity objACHAccount, IOrganizationService service, Logs log)
        {
            // Copies payment details from a pcharge_ach record, such as the one
            // getReferencedAccount retrieves, into achAccount and returns that same object. It
            // returns null when no usable token exists or any step throws. Unlike getFormValues,
            // absent optional columns leave existing values in place rather than clearing them.
            try
            {
                log.Trace("Pulling values from the referenced account entity...");

                if (objACHAccount.Contains("pcharge_account"))
                {
                    // A missing account name is logged but does not stop the method. AccountName
                    // then keeps its previous value, which later feeds Company and the error text
                    // below.
                    achAccount.AccountName = objACHAccount["pcharge_account"].ToString().Trim();
                    log.Trace("Debtor is " + achAccount.AccountName);
                }
                else
                    log.Forced("No charge account associated with the email record.");

                if (objACHAccount.Contains("pcharge_customertoken"))
                {
                    achAccount.CustomerToken = objACHAccount["pcharge_customertoken"].ToString().Trim();
                    log.Trace("Retrieved the existing customer token from the account");
                }
                else
                {
                    log.Trace("Potentially we need to create a customer token for this account. ");
                }
                // The stored token is required. It is kept encrypted in EncryptedToken and
                // decrypted into Token with the config IV and key. If decryption throws, the catch
                // at the end returns null.
                if (objACHAccount.Contains("pcharge_token"))
                {
                    achAccount.EncryptedToken = objACHAccount["pcharge_token"].ToString().Trim();
                    achAccount.Token = decryptString(achAccount.EncryptedToken, config.rgb, config.key);
                    log.Trace("Decrypted the Account Token for processing");
                }
                else
                {
                    string err = "No Payment Method Token exists for account " + achAccount.AccountName + " . Cannot process a payment";
                    log.Forced(err);
                    return null;
                }

                // An explicit false flag rejects the record just like a missing token. An absent
                // flag is treated as valid.
                if (objACHAccount.Contains("pcharge_istokenvalid"))
                {
                    achAccount.IsValidToken = Convert.ToBoolean(objACHAccount["pcharge_istokenvalid"]);
                    if (!achAccount.IsValidToken)
                    {
                        string err = "No Payment Method Token exists for account " + achAccount.AccountName + " . Cannot process a payment";
                        log.Forced(err);
                        return null;
                    }
                    else
                        log.Trace("-->ACH Token is valid");
                }
                else
                    achAccount.IsValidToken = true;

                // For address fields, absence is only logged (Address2 not even that), and the
                // existing values on achAccount stay.
                if (objACHAccount.Contains("pcharge_address"))
                    achAccount.Address1 = objACHAccount["pcharge_address"].ToString();
                else log.Info("Account has no pcharge_address");

                if (objACHAccount.Contains("pcharge_address2"))
                    achAccount.Address2 = objACHAccount["pcharge_address2"].ToString();
                
                if (objACHAccount.Contains("pcharge_zipcode"))
                    achAccount.ZipCode = objACHAccount["pcharge_zipcode"].ToString();
                else log.Info("Account has no pcharge_zipcode");

                // The contact's full name goes into Company. Without a contact, Company falls back
                // to the account name when that name has visible text. Retrieve throws if the
                // referenced contact no longer exists, and the catch turns that into null.
                if (objACHAccount.Contains("pcharge_contact"))
                {
                    EntityReference primaryContact = (EntityReference)objACHAccount["pcharge_contact"];
                    ColumnSet colSet = new ColumnSet("fullname");
                    Entity contact = service.Retrieve("contact", primaryContact.Id, colSet);
                    achAccount.Company = contact["fullname"].ToString();
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(achAccount.AccountName))
                        achAccount.Company = achAccount.AccountName;
                }

               

                // The referenced row is read from the account table, and its name is stored in
                // Contact. A reference that is present but null is skipped.
                if (objACHAccount.Contains("pcharge_company") && objACHAccount["pcharge_company"] != null)
                {
                    EntityReference company = (EntityReference)objACHAccount["pcharge_company"];
                    ColumnSet colSet = new ColumnSet("name");
                    Entity account = service.Retrieve("account", company.Id, colSet);
                    achAccount.Contact = (string)account["name"];
                }




                log.Info("Checked the ACH Record's Account for necessary attributes...");

                return achAccount;
            }
            catch
            {
                // The exception itself is discarded, and only this fixed message is logged.
                log.Forced("Failed to get attributes from the account.");
                return null;
            }
        }


        /// <summary>
        /// Cleans the post string.
        /// </summary>
        /// <param name="strPostURL">The string post URL.</param>
        /// <param name="gatewayValue">The gateway value.</param>
        /// <returns></returns>
        public string cleanPostString(string strPostURL, int gatewayValue)
        {
            // Builds the list of substrings to strip for the gateway, and every case, including
            // default, lists the same two entries. Because these are verbatim strings, each entry
            // is the two-character text backslash-r or backslash-n, not a carriage-return or
            // line-feed character.
            string[] arrRemoveThese;
            switch (gatewayValue)
            {
                case (int)ACHGatewaysEnum.Bambora:
                case (int)ACHGatewaysEnum.BrainTree:
                    arrRemoveThese = new string[] { @"\r", @"\n" };
                    break;
                case (int)ACHGatewaysEnum.ePN:
                    arrRemoveThese = new string[] { @"\r", @"\n" };
                    break;
                default:
                    arrRemoveThese = new string[] { @"\r", @"\n" };
                    break;
            }
            // Each entry is passed to Utility.ReplaceCharacters in list order with an empty
            // replacement. The gateway value only chooses the list.
            foreach (string element in arrRemoveThese)
                strPostURL = Utility.ReplaceCharacters(strPostURL, element, string.Empty);
            return strPostURL;
        }

        /// <summary>
        /// Sends the post.
        /// </summary>
        /// <param name="strPost">The string post.</param>
        /// <param name="url">The URL.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public string sendPOST(string strPost, string url, Logs log)
        {
            log.Trace("Sending POST request...");
            try
            {
                string retValue = string.Empty;
                // SecurityProtocol is a static ServicePointManager setting, so it applies to every
                // later request made in the same process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(url);
                wReq.Method = "POST";
                wReq.ContentType = "application/x-www-form-urlencoded";
                // Timeout is in milliseconds, so 30000 gives the request 30 seconds.
                wReq.Timeout = 30000;
                wReq.KeepAlive = false;
                byte[] encodedRequest;
                using (Stream newStream = wReq.GetRequestStream())
                {
                    // ASCII encoding turns any non-ASCII character in strPost into a question
                    // mark, so the form body has to be URL-encoded before it gets here.
                    encodedRequest = ASCIIEncoding.ASCII.GetBytes(strPost);
                    newStream.Write(encodedRequest, 0, encodedRequest.Length);
                    newStream.Close();
                }
                // GetResponse throws a WebException for HTTP error statuses as well as network
                // failures. Both reach the catch and yield null, so callers cannot tell an error
                // status from no response.
                using (WebResponse postResponse = wReq.GetResponse())
                {
                    Stream respStream = postResponse.GetResponseStream();
                    Encoding ec = System.Text.Encoding.UTF8;
                    StreamReader reader = new System.IO.StreamReader(respStream, ec);
                    // The response body is decoded as UTF-8, whatever charset the server declares.
                    retValue = reader.ReadToEnd();
                }
                return retValue;
            }
            catch (Exception ex)
            {
                // ex.ToString includes the exception type, stack trace and any inner exceptions,
                // not just the message.
                log.Forced("Exception Sending POST Request:" + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Encrypts the string.
        /// </summary>
        /// <param name="ClearText">The clear text.</param>
        /// <param name="strRGB">The string RGB.</param>
        /// <param name="strKey">The string key.</param>
        /// <returns></returns>
        public string encryptString(string ClearText, string strRGB, string strKey)
        {
            // Encrypts with the platform's default SymmetricAlgorithm, using the ASCII bytes of
            // strKey as the key and those of strRGB as the IV. It returns Base64 text that
            // decryptString reverses when given the same two strings.
            byte[] clearTextBytes = Encoding.UTF8.GetBytes(ClearText);
            SymmetricAlgorithm symmetricKey = SymmetricAlgorithm.Create();
            MemoryStream ms = new MemoryStream();
            // The byte counts of both strings must be key and IV sizes the algorithm accepts.
            // Otherwise CreateEncryptor throws, and nothing here catches it.
            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            byte[] key = Encoding.ASCII.GetBytes(strKey);
            CryptoStream cs = new CryptoStream(ms, symmetricKey.CreateEncryptor(key, rgbIV), CryptoStreamMode.Write);
            cs.Write(clearTextBytes, 0, clearTextBytes.Length);
            // Closing the CryptoStream writes the final padded block into ms, so reading ms before
            // this would miss that block.
            cs.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Decrypts the string.
        /// </summary>
        /// <param name="EncryptedText">The encrypted text.</param>
        /// <param name="strRGB">The string RGB.</param>
        /// <param name="strKey">The string key.</param>
        /// <returns></returns>
        public string decryptString(string EncryptedText, string strRGB, string strKey)
        {
            // Reverses encryptString: it Base64-decodes the input, decrypts with the same default
            // algorithm, key and IV, and decodes the plaintext as UTF-8. Bad Base64, a wrong key
            // or IV, or invalid padding all throw to the caller, and getAccountValues and
            // getTransactionId each catch that.
            byte[] encryptedTextBytes = Convert.FromBase64String(EncryptedText);
            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm symmetricKey = SymmetricAlgorithm.Create();
            byte[] rgbIV = Encoding.ASCII.GetBytes(strRGB);
            byte[] key = Encoding.ASCII.GetBytes(strKey);
            CryptoStream cs = new CryptoStream(ms, symmetricKey.CreateDecryptor(key, rgbIV), CryptoStreamMode.Write);
            cs.Write(encryptedTextBytes, 0, encryptedTextBytes.Length);
            // Close writes the last block and checks its padding, so a padding error from a
            // mismatched key surfaces on this call.
            cs.Close();
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Gets the order number.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="service">The service.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public string getOrderNumber(Configuration config, Entity entity, IOrganizationService service, Logs log)
        {
            // Follows the pcharge_transactionsuccessful reference on entity to the original
            // transaction and returns its order number. It returns an empty string when that
            // record has no order number, and null for a prenote, a missing reference, or any
            // failure such as a deleted target.
            log.Info("Searching for original order number from Transaction Successful...");

            try
            {
                string message = string.Empty;
                string typeName = string.Empty;
                string transactionId = string.Empty;
                string orderNumber = string.Empty;
                Guid achAccountId = new Guid();
                string token = string.Empty;

                if (entity.Contains("pcharge_transactionsuccessful"))
                {
                    EntityReference originalRef = (EntityReference)entity["pcharge_transactionsuccessful"];
                    ColumnSet colSet = new ColumnSet(
                        "pcharge_type",
                        "pcharge_message",
                        "pcharge_ordernumber",
                        "pcharge_token",
                        "pcharge_transactionid"
                        );
                    Entity original = service.Retrieve("pcharge_transactionsuccessful", originalRef.Id, colSet);

                    if (original.Contains("pcharge_transactionid"))
                        transactionId = original["pcharge_transactionid"].ToString();

                    if (original.Contains("pcharge_type"))
                        typeName = Enum.GetName(typeof(ACHAction), ((OptionSetValue)original["pcharge_type"]).Value);

                    if (original.Contains("pcharge_message"))
                        message = original["pcharge_message"].ToString();

                    if (original.Contains("pcharge_ordernumber"))
                        orderNumber = original["pcharge_ordernumber"].ToString();

                    if (original.Contains("pcharge_token"))
                        token = original["pcharge_token"].ToString();
                    // The prenote test compares the lowercased ACHAction name. An absent type
                    // leaves typeName empty, which counts as not prenote. A type value with no
                    // ACHAction member makes Enum.GetName return null, so ToLower throws and the
                    // outer catch returns null.
                    if (typeName.ToLower() == "prenote")
                    {
                        log.Trace("Since the transaction is a " + transactionId + ", we will not post a return transaction.");
                        return null;
                    }
                        
                    else // Capture Transaction
                        achAccountId = originalRef.Id;
                    return orderNumber;
                }
                else
                {
                    log.Forced("No Original Transaction Entity Passed in.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Forced("Exception while looking for the transaction: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Gets the transaction identifier.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="service">The service.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public string getTransactionId(Configuration config, Entity entity, IOrganizationService service, Logs log)
        {
            // Reads the same original transaction as getOrderNumber, but returns a value derived
            // from its pcharge_token column rather than pcharge_transactionid. A prenote, a
            // missing reference, or any failure gives null, as in getOrderNumber.
            log.Info("Searching for original transaction id created from Transaction Successful...");

            try
            {
                string message = string.Empty;
                string typeName = string.Empty;
                string transactionId = string.Empty;
                string orderNumber = string.Empty;
                Guid achAccountId = new Guid();
                string token = string.Empty;

                if (entity.Contains("pcharge_transactionsuccessful"))
                {
                    EntityReference originalRef = (EntityReference)entity["pcharge_transactionsuccessful"];
                    ColumnSet colSet = new ColumnSet(
                        "pcharge_type",
                        "pcharge_message",
                        "pcharge_ordernumber",
                        "pcharge_token",
                        "pcharge_transactionid"
                        );
                    Entity original = service.Retrieve("pcharge_transactionsuccessful", originalRef.Id, colSet);

                    if (original.Contains("pcharge_transactionid"))
                        transactionId = original["pcharge_transactionid"].ToString();

                    if (original.Contains("pcharge_type"))
                        typeName = typeName = Enum.GetName(typeof(ACHAction), ((OptionSetValue)original["pcharge_type"]).Value);

                    if (original.Contains("pcharge_message"))
                        message = original["pcharge_message"].ToString();

                    if (original.Contains("pcharge_ordernumber"))
                        orderNumber = original["pcharge_ordernumber"].ToString();

                    if (original.Contains("pcharge_token"))
                        token = original["pcharge_token"].ToString();
                    // Uses the same prenote test and the same handling of a null type name as
                    // getOrderNumber.
                    if (typeName.ToLower() == "prenote")
                    {
                        string alert = "Since the transaction is of type '" + transactionId + ", we will not post a return transaction.";
                        return null;
                    }
                    else // Capture Transaction
                        achAccountId = originalRef.Id;
                    // Decryption errors are swallowed, so a token that is not valid ciphertext is
                    // passed on exactly as stored. An absent token stays as, or decrypts to, an
                    // empty string.
                    try
                    {
                        token = decryptString(token, config.rgb, config.key);
                    }
                    catch (Exception) { }
                    // Only the text after the first @ is kept. Example: a decrypted token
                    // abc@12345 returns 12345, and a token with no @ is returned whole.
                    if (token.Contains("@"))
                    {
                        int location = token.IndexOf("@");
                        location += 1;
                        token = token.Substring(location);
                    }
                    return token;

                }
                else
                {
                    log.Forced("No Original Transaction Entity Passed in.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Forced("Exception while looking for the transaction: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Defines the gateway.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="service">The service.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public PaymentGateway DefineGateway(Entity entity, IOrganizationService service, Logs log)
        {
            // Maps the record's pcharge_gateway option value to a PaymentGateway holding the enum
            // member name and its integer value. A missing column, or a value no case matches,
            // returns the fresh PaymentGateway with its fields unset. Default hands off to
            // getDefaultGateway, which can return null.
            PaymentGateway gateway = new PaymentGateway();

            if (entity.Contains("pcharge_gateway"))
            {
                OptionSetValue achGateway = entity.GetAttributeValue<OptionSetValue>("pcharge_gateway");

                log.Trace("Gateway specified...");
                switch (achGateway.Value)
                {
                    // SelectGateway is returned like any other member, without resolving a real
                    // gateway behind it.
                    case (int)ACHGatewaysEnum.SelectGateway:
                        gateway.gatewayName = ACHGatewaysEnum.SelectGateway.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.SelectGateway;
                        break;

                    // getDefaultGateway replaces the object built above, and in its other branch
                    // it also writes pcharge_gateway onto entity.
                    case (int)ACHGatewaysEnum.Default:
                        log.Trace("Querying for default gateway");
                        gateway = getDefaultGateway(entity, gateway, service, log);
                        break;

                    case (int)ACHGatewaysEnum.AuthorizeNet:
                        gateway.gatewayName = ACHGatewaysEnum.AuthorizeNet.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.AuthorizeNet;
                        log.Trace("Gateway is srsly");
                        break;
                    case (int)ACHGatewaysEnum.Helcim:
                        gateway.gatewayName = ACHGatewaysEnum.Helcim.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.Helcim;
                        log.Trace("Gateway is");
                        break;
                    case (int)ACHGatewaysEnum.Bambora:
                        gateway.gatewayName = ACHGatewaysEnum.Bambora.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.Bambora;
                        log.Trace("Gateway is");
                        break;
                    case (int)ACHGatewaysEnum.BrainTree:
                        gateway.gatewayName = ACHGatewaysEnum.BrainTree.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.BrainTree;
                        break;

                    case (int)ACHGatewaysEnum.ePN:
                        gateway.gatewayName = ACHGatewaysEnum.ePN.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.ePN;
                        log.Trace("Gateway is");
                        break;
                    case (int)ACHGatewaysEnum.Stripe:
                        gateway.gatewayName = ACHGatewaysEnum.Stripe.ToString();
                        gateway.gatewayValue = (int)ACHGatewaysEnum.Stripe;
                        log.Trace("Gateway is");
                        break;
                }//end of switch
            }

            // An unmatched option value arrives here with gatewayName unset, so callers must check
            // it before use.
            return gateway;
        }//end of DefineGateway

        /// <summary>
        /// Gets the referenced account.
        /// </summary>
        /// <param name="achAccount">The ach account.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="service">The service.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public Entity getReferencedAccount(ACHRecordItem achAccount,Entity entity, IOrganizationService service, Logs log)
        {
            // Treats pcharge_account on the incoming record as a reference to a pcharge_ach row
            // and retrieves that row with a fixed column list. It returns null when the reference
            // is absent or any step throws, for example when the row does not exist.
            EntityReference accountRef = new EntityReference();
            Entity account = new Entity();
            try
            {
                if (!entity.Contains("pcharge_account"))
                {
                    string err = "No Account associated with the transaction.  Account is a required field.";
                    log.Forced(err);
                    return null;
                }


                else
                {
                    log.Trace("Pulling values from the actual account object...");

                    // The cast needs an EntityReference value. Any other value type throws
                    // InvalidCastException, which the catch turns into null.
                    accountRef = (EntityReference)entity["pcharge_account"];

                    ColumnSet colSet = new ColumnSet("pcharge_account",
                        "pcharge_token",
                        "pcharge_routingnumber",
                        "pcharge_bankname",
                        "pcharge_accountnumber",
                        "pcharge_accounttype",
                        "pcharge_currency",
                        "pcharge_customertoken",
                        "new_pcharge_type_of_payment_method",
                        "pcharge_gateway",
                        "pcharge_istokenvalid",
                        "pcharge_firstname",
                        "pcharge_lastname",
                        "pcharge_address",
                        "pcharge_address2",
                        "pcharge_city",
                        "pcharge_state",
                        "pcharge_zipcode",
                        "pcharge_country",
                        "pcharge_contact",
                        "pcharge_phonenumber",
                        "pcharge_email"
                        );

                    // Only the listed columns come back, so a column that callers read later but
                    // that is not in this list will look absent on the result.
                    account = service.Retrieve("pcharge_ach", accountRef.Id, colSet);
                    log.Info("Pulled values from the actual account object...");

                    return account;
                }
            }
            catch
            {
                string err = "Failed to retrieve account";
                log.Forced(err);
                return null;
            }
        }

        /// <summary>
        /// Resolves a gateway from the PCGateway setting. The value other picks from installed
        /// config records, default reads the Default Gateway config record, and any other value is
        /// taken as a gateway name. Every path ends in DefaultGatewayAssignment, which returns null
        /// for names it does not know.
        /// </summary>
        public PaymentGateway getDefaultGateway(Entity entity, PaymentGateway gateway, IOrganizationService service, Logs log)
        {

            string strGateway = Utility.getParameter("PCGateway", service, log);
            log.Info("Getting default payment gateway from app config settings");

            // Both comparisons are case-sensitive, so Other or Default fall through to the last
            // branch and are treated as gateway names.
            if (strGateway == "other")
            {
                EntityCollection colRecords = new EntityCollection();
                log.Trace("Query Config for recently modified...");

                // Fetches the six named config records through Utility.getConfigRecord and adds
                // only the non-null ones to colRecords.
                Entity configAuth = Utility.getConfigRecord("Authorize", service, log);
                Entity configStripe = Utility.getConfigRecord("Stripe", service, log);
                Entity configECheck = Utility.getConfigRecord("eCheck", service, log);
                Entity configBambora = Utility.getConfigRecord("Bambora", service, log);
                Entity configBraintree = Utility.getConfigRecord("BrainTree", service, log);
                Entity configHelcim = Utility.getConfigRecord("Helcim", service, log);
                if (configAuth != null)
                    colRecords.Entities.Add(configAuth);
                if (configECheck != null)
                    colRecords.Entities.Add(configECheck);
                if (configStripe != null)
                    colRecords.Entities.Add(configStripe);
                if (configBambora != null)
                    colRecords.Entities.Add(configBambora);
                if (configHelcim != null)
                    colRecords.Entities.Add(configHelcim);
                if (configBraintree != null)
                    colRecords.Entities.Add(configBraintree);

                // With one record, the first space-separated word of its pcharge_name picks the
                // gateway. Example: a name of Stripe Settings gives Stripe, which maps to the
                // Stripe gateway.
                if (colRecords.Entities.Count == 1)
                {
                    string name = colRecords.Entities[0]["pcharge_name"].ToString();
                    string[] nameWords = name.Split(' ');
                    gateway = DefaultGatewayAssignment(nameWords[0], log);

                }
                else if (colRecords.Entities.Count == 0)
                {
                    // With no records, the combined message is logged and null is returned,
                    // skipping the record creation below.
                    string debug = "Neither Authorize, Stripe, Braintree, Bambora, Helcim or Epn is in the plugin Config Settings." +
                    "  Please check if you have any Authorize, Stripe, BrainTree, Bambora, Helcim or Epn (ACH) Config objects or contact support to install the correct config settings";
                    debug = "Neither Authorize, Stripe, Braintree, Bambora, Helcim or Epn is in the plugin Config Settings." +
                    "  Please check if you have any Authorize, Stripe, BrainTree, Bambora, Helcim or Epn (ACH) Config objects or contact support to install the correct config settings";
                    debug += "  Running the registration tool again would repair any missing Configs you may be missing";
                    log.Forced (debug);
                    return null;
                }
                else
                {
                    // With several records, the one chosen by Utility.getOldestRecord decides,
                    // using the same first-word rule.
                    Entity oldest = Utility.getOldestRecord(colRecords);
                    string name = oldest["pcharge_name"].ToString();
                    string[] nameWords = name.Split(' ');
                    gateway = DefaultGatewayAssignment(nameWords[0], log);
                }

                log.Info("Not using another gateway; therefore, set account record to gateway specified in parameter.");

                // Creates a pcharge_ach row named Default Gateway whose pcharge_account holds the
                // lowercase gateway name. It then sets the chosen option value on entity in memory
                // only, without saving entity here. An unknown first word leaves gateway null, so
                // the gatewayName read throws to the caller.
                Entity acct = new Entity("pcharge_ach");
                acct["pcharge_name"] = "Default Gateway";
                acct["pcharge_account"] = gateway.gatewayName.ToLower();
                Guid id = service.Create(acct);
                log.Trace("We created a default gateway account for Default Gateway");

                OptionSetValue gw_val = new OptionSetValue();
                gw_val.Value = gateway.gatewayValue;
                entity["pcharge_gateway"] = gw_val;

            }// end of "other" for gateway parameter

            else if (strGateway == "default") // Check custom configuration parameter
            {
                log.Trace("Reading configurationg from the config list");
                // Uses pcharge_account on the config record named Default Gateway as the gateway
                // name. A missing record or column throws to the caller.
                Entity config = Utility.getConfigRecord("Default Gateway", service, log);
                string gatewayName = config["pcharge_account"].ToString();

                gateway = DefaultGatewayAssignment(gatewayName, log);
            }
            else // Gateway Parameter is set 
            {
                // Example: PCGateway set to Braintree is lowercased to braintree and yields the
                // BrainTree gateway.
                gateway = DefaultGatewayAssignment(strGateway, log);
            }

            // Every branch that does not return early passes this line, so a null gateway throws
            // here at the latest instead of being returned.
            string final = "No Gateway specified in the ACH record, so we are using the Gateway specified in the settings: " + gateway.gatewayName.ToLower();
            log.Forced(final);

            return gateway;
        }
    
        /// <summary>
        /// Determines whether the specified entity is return.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public bool isReturn(Entity entity, Logs log)
        {
            log.Trace("Determining if we have to send a return...");

            // Returns true only when pcharge_type is present and its ACHAction name is Refund. A
            // missing type, an unlisted value, or any other action gives false.
            bool bReturn = false;

            OptionSetValue type = entity.GetAttributeValue<OptionSetValue>("pcharge_type");
            string achType = type != null ? Enum.GetName(typeof(ACHAction), type.Value) : null;

            if (achType == ACHAction.Refund.ToString())
            {
                log.Trace("We'll apply the reverse to the Account: " + achType );
                achType = "Return";
                bReturn = true;
            }
            else // Credit or Debit
            {
                achType = string.Empty;
            }

            return bReturn;
        }

        /// <summary>
        /// Checks the historical record.
        /// </summary>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public TransactionResponse checkHistoricalRecord(Logs log)
        {
            // Builds a successful placeholder response without contacting any gateway, for the
            // case the log text describes: billing already ran today for this account.
            // transactionID is the fixed text 0000, and message puts it first in a comma-separated
            // line of mostly empty fields.
            TransactionResponse ter = new TransactionResponse();
            
            log.Forced("We found today they already ran the billing rules for this account.");

            ter.isSuccessful = true;
            ter.orderNumber = string.Empty;
            ter.transactionID = "0000";
            ter.message = ter.transactionID + ",,Nothing Sent,,,,";
            // Both timestamps use DateTime.Now, which is the server's local time, not UTC.
            ter.transactionDate = DateTime.Now;
            ter.actualEnd = DateTime.Now;
            
            log.Forced("End of Plugin.");

            return ter;
        }



        public TransactionResponse closeZeroTotal(Logs log)
        {
            // Returns the same placeholder success as checkHistoricalRecord, differing only in the
            // logged text, which refers to an order total not above one cent. The caller decides
            // when a total counts as too small.
            TransactionResponse ter = new TransactionResponse();
            ter.isSuccessful = true;
            ter.orderNumber = string.Empty;
            ter.transactionID = "0000";
            ter.message = ter.transactionID + ",,Nothing Sent,,,,";
            ter.transactionDate = DateTime.Now;
            ter.actualEnd = DateTime.Now;

            log.Forced("Nothing to Send.  The Order Total Rolled up and was not greater than $.01");

            return ter;
        }

        private PaymentGateway DefaultGatewayAssignment(string strGateway, Logs log)
        {
            // Maps a gateway name to a PaymentGateway after lowercasing it, so matching ignores
            // case. Unknown names are logged and return null, and a null strGateway throws on
            // ToLower.
            PaymentGateway gateway = new PaymentGateway();
            log.Info("Selected Default Gateway");
            switch (strGateway.ToLower())
            {

                // The config name authorize is what selects AuthorizeNet; the full enum name would
                // fall to the default case.
                case "authorize":
                    gateway.gatewayName = ACHGatewaysEnum.AuthorizeNet.ToString();
                    gateway.gatewayValue = (int)ACHGatewaysEnum.AuthorizeNet;

                    break;

                case "stripe":
                    gateway.gatewayName = ACHGatewaysEnum.Stripe.ToString();
                    gateway.gatewayValue = (int)ACHGatewaysEnum.Stripe;
                    
                    break;

                case "bambora":
                    gateway.gatewayName = ACHGatewaysEnum.Bambora.ToString();
                    gateway.gatewayValue = (int)ACHGatewaysEnum.Bambora;
                    break;

                case "helcim":
                    gateway.gatewayName = ACHGatewaysEnum.Helcim.ToString();
                    gateway.gatewayValue = (int)ACHGatewaysEnum.Helcim;
                    break;

                case "braintree":
                    gateway.gatewayName = ACHGatewaysEnum.BrainTree.ToString();
                    gateway.gatewayValue = (int)ACHGatewaysEnum.BrainTree;
                    break;

                // Both spellings map to ePN, so a config record whose name starts with eCheck,
                // reached through getDefaultGateway's first-word rule, selects ePN.
                case "echeck":
                case "epn":
                    gateway.gatewayName = ACHGatewaysEnum.ePN.ToString();
                    gateway.gatewayValue = (int)ACHGatewaysEnum.ePN;
                    break;

                default:

                    string debug = "Could not find " + strGateway.ToLower() + " in the settings.  Please check if you have the correct gateway Config object installed.";

                    log.Forced(debug);
                    return null;
            }//end of switch

            return gateway;
        }
    }//end of class
}//end of namespace
