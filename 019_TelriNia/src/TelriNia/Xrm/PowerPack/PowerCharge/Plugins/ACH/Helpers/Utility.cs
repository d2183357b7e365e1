/*
 * Helpers for ACH plugins that work through the organization service: they read and seed system
 * parameters, check registration, merge a plugin target with its pre-image into an ACHRecordItem,
 * mask account data, and write tokenization or transaction responses onto entities. getParameter
 * returns the stored value or one of the sentinels "{NOTFOUND}" and "{MORETHANONE}", and
 * checkEncryptionKeys and appendPostURL test for these. getEntityValues calls entityDiff first.
 * setData then copies each field the target lacks from the pre-image, so the target passed in is
 * changed in place before its fields are read. writeToEntity and writeToTransaction mask, truncate
 * and copy response fields onto the entity they return, and failEncryption and failTransaction
 * build failure responses of those same types.
 */
namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Helpers
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Enums;
    using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.ACH.Models;
    using TelriNia.Xrm.PowerPack.Registration;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Every method is static and none of them reads the object from Instance, so the class keeps
    /// no per-instance state; its only static state is that object and the rate field.
    /// </summary>
    public class Utility
    {

        /// <summary>
        /// Stays null until Instance is first read.
        /// </summary>
        private static Utility _Utility { get; set; }

        /// <summary>
        /// Traced by DeleteACH after a token deletion; nothing in the part sets it.
        /// </summary>
        public static string rate;

        /// <summary>
        /// Singleton.
        /// </summary>
        public static Utility Instance
        {
            get
            {
                // The first read creates the object, and every later read returns that same
                // object.
                if (_Utility == null)
                {
                    _Utility = new Utility();
                }

                return _Utility;
            }
        }

        /// <summary>
        /// Check if the plugin is registered in CRM
        /// </summary>
        /// <returns></returns>
        public static void checkRegistration(IOrganizationService service, IServiceProvider serviceProvider, IPluginExecutionContext context, Logs log)
        {
            // Registration is decided inside LicenseKeyStatus, which gets the system-parameter
            // entity with its name and value columns, a name-field value of "59", a product label
            // and the service provider; this method only reads the result.
            LicenseKeyStatus status;
            status = new LicenseKeyStatus(new ConfigEntityInfo() { EntityName = "renvinor_systemparameter", NameField = "renvinor_name", ValueField = "renvinor_value", NameFieldValue = "59" }, "Delivery Date Projection", serviceProvider);
            // When the status is not confirmed, a forced log entry is written and
            // NoCurrentRegistrationException is thrown with the status message, so the caller goes
            // no further.
            if (!status.CurrentRegistrationConfirmed)
            {
                log.Forced("Plugin not registered");
                throw new NoCurrentRegistrationException(status.StatusMessage);
            }
        }

        /// <summary>
        /// Check the Encryption Keys to assure that the public and private keys and the key definition exist. If not found
        /// a new value is generated.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="log"></param>
        public static void checkEncryptionKeys(IOrganizationService service, Logs log)
        {
            String renviNor_Public = "";
            String renviNor_Private = "";
            String renviNorKey = "";
            Entity entRenvinorRecord_PUBLIC = new Entity();
            Entity entRenvinorRecord_PRIVATE = new Entity();
            Entity entRenvinorRecord_Key = new Entity();

            log.Trace("Querying for RenviNor Keys");
            // Each lookup returns the stored value, "{NOTFOUND}" when no row has that name, or
            // "{MORETHANONE}" when several do. Only "{NOTFOUND}" leads to a new row below, so a
            // duplicated parameter is left as it is. The names are already lowercase, which
            // matches getParameter's lowercased lookup.
            renviNor_Public = getParameter("renvinor_tokenpublicerr", service, log);
            renviNor_Private = getParameter("renvinor_tokenprivate", service, log);
            renviNorKey = getParameter("renvinor_tokenkey", service, log);

            if (renviNor_Public == "{NOTFOUND}")
            {
                renviNor_Public = "";
                entRenvinorRecord_PUBLIC = new Entity("renvinor_systemparameter");
                entRenvinorRecord_PUBLIC["renvinor_name"] = "renvinor_tokenpublicerr";

                // Sixteen random letters from A to Z; getRandomString returns them in uppercase
                // when lowerCase is false.
                renviNor_Public = getRandomString(16, false).ToUpper();

                entRenvinorRecord_PUBLIC["renvinor_value"] = renviNor_Public.ToString();
                // A new system-parameter row is created with the generated value. The returned id
                // is not kept, because later reads find the row by its name.
                var response = service.Create(entRenvinorRecord_PUBLIC);

                log.Info("Public key not found, Generated and stored.");
            }
            if (renviNor_Private == "{NOTFOUND}")
            {
                renviNor_Private = "";
                entRenvinorRecord_PRIVATE = new Entity("renvinor_systemparameter");
                entRenvinorRecord_PRIVATE["renvinor_name"] = "renvinor_tokenprivate";

                // The private value has thirty-two letters, twice the length of the public one.
                renviNor_Private = getRandomString(32, false).ToUpper();

                entRenvinorRecord_PRIVATE["renvinor_value"] = renviNor_Private.ToString();
                var response = service.Create(entRenvinorRecord_PRIVATE);

                log.Info("Private key not found, Generated and stored.");
            }
            if (renviNorKey == "{NOTFOUND}")
            {
                entRenvinorRecord_Key = new Entity("renvinor_systemparameter");
                entRenvinorRecord_Key["renvinor_name"] = "renvinor_tokenkey";
                // The key definition is not random: a missing one is always created with the fixed
                // text "RsaKeyValue".
                entRenvinorRecord_Key["renvinor_value"] = "RsaKeyValue";
                renviNorKey = "RsaKeyValue";
                var response = service.Create(entRenvinorRecord_Key);

                log.Info("Key definition not found, Generated and stored.");
            }
        }

        /// <summary>
        /// Gather all the data from image and target for the current data and return whether there is an update or not.
        /// </summary>
        /// <param name="achAccount">Entity produced for use with the DataLion API</param>
        /// <param name="entity">Target entity record (Plugin)</param>
        /// <param name="preImage">PreImage of entity record (Plugin)</param>
        /// <param name="log">Logging item.</param>
        /// <returns>Boolean on whether or not an update was found.</returns>
        public static bool getEntityValues(ACHRecordItem achAccount, Entity entity, Entity preImage, Logs log)
        {
            // entityDiff decides whether account or verification data changed. When the target has
            // no account number, it first copies the pre-image's number into the target.
            bool dataChanged = entityDiff(preImage, entity, log);
            String strMsg = string.Empty;

            // The name is filled in both branches because renvinor_name is read unconditionally at
            // the first achAccount assignment below.
            setData("renvinor_name", preImage, entity, log);

            log.Info("Entity values");
            if (!dataChanged)
            {
                // With no change, only the return message is filled from the pre-image, besides
                // the name, so the stamping at the end of this method can find it and rewrite it.
                setData("renvinor_achreturn", preImage, entity, log);
                dataChanged = false;
            }
            if (dataChanged)
            {
                // Each setData call fills a field the target lacks, either from the pre-image or
                // with an empty string when neither record has it, so the reads below can index
                // the target directly. A repeated call for a field that is already filled changes
                // nothing.
                setData("renvinor_verifyamount1", preImage, entity, log);
                setData("renvinor_verifyamount2", preImage, entity, log);
                setData("renvinor_accounttype", preImage, entity, log);
                setData("renvinor_accountnumber", preImage, entity, log);
                setData("renvinor_routingnumber", preImage, entity, log);
                setData("renvinor_bankname", preImage, entity, log);
                // setData copies the sent date from the pre-image even when the pre-image lacks
                // it. That read then throws inside setData, which logs the error and leaves the
                // target without the field.
                setData("renvinor_sentdate", preImage, entity, log);
                setData("renvinor_datalion_ach_customertoken", preImage, entity, log);
                setData("renvinor_accountcurrency", preImage, entity, log);
                setData("renvinor_achcountry", preImage, entity, log);
                setData("renvinor_firstname", preImage, entity, log);
                setData("renvinor_lastname", preImage, entity, log);
                setData("renvinor_address", preImage, entity, log);
                setData("renvinor_address2", preImage, entity, log);
                setData("renvinor_city", preImage, entity, log);
                setData("renvinor_state", preImage, entity, log);
                setData("renvinor_zipcode", preImage, entity, log);
                setData("renvinor_country", preImage, entity, log);
                setData("renvinor_phonenumber", preImage, entity, log);
                setData("renvinor_email", preImage, entity, log);
                setData("renvinor_verify", preImage, entity, log);
                setData("renvinor_verifyamount1", preImage, entity, log);
                setData("renvinor_verifyamount2", preImage, entity, log);
                setData("renvinor_isverified", preImage, entity, log);

                // The token is taken from the pre-image, not the target, and Token and
                // EncryptedToken get the same trimmed text.
                if (preImage.Contains("renvinor_achtoken"))
                {
                    achAccount.EncryptedToken = ((string)preImage["renvinor_achtoken"]).ToString().Trim();
                    achAccount.Token = achAccount.EncryptedToken;
                }
                // When the pre-image has no valid-token flag, the token counts as valid.
                if (preImage.Contains("renvinor_validtoken"))
                    achAccount.IsValidToken = Convert.ToBoolean(preImage["renvinor_validtoken"]);
                else
                    achAccount.IsValidToken = true;

                // setData puts an empty string, not a null, into missing text fields, so these
                // casts see "" rather than throwing. An option-set field missing from both records
                // becomes a string, so the account type is set only when it holds an option and
                // otherwise keeps its default.
                achAccount.AccountName = ((string)entity["renvinor_name"]).ToString();
                achAccount.AccountNumber = ((string)entity["renvinor_accountnumber"]).ToString();
                achAccount.RoutingNumber = ((string)entity["renvinor_routingnumber"]).ToString();
                achAccount.CustomerToken= ((string)entity["renvinor_datalion_ach_customertoken"]).ToString();
                if (entity["renvinor_accounttype"] is OptionSetValue)
                    achAccount.AccountType = (ACHType)entity.GetAttributeValue<OptionSetValue>(("renvinor_accounttype")).Value;

                // Currency and country are named only when the pre-image holds them, but the
                // option value is read from the target, which setData filled from the pre-image if
                // the target lacked it. Enum.GetName turns the option value into the enum member's
                // name, or into null when no member has that value.
                if (preImage.Contains("renvinor_accountcurrency"))
                    achAccount.Currency = System.Enum.GetName(typeof(CurrenciesEnum), entity.GetAttributeValue<OptionSetValue>(("renvinor_accountcurrency")).Value);
                if (preImage.Contains("renvinor_achcountry"))
                    achAccount.AccountCountry = System.Enum.GetName(typeof(CountryCodeEnum), entity.GetAttributeValue<OptionSetValue>(("renvinor_achcountry")).Value);

                // These four fields are read without a guard because setData has already put them
                // into the target.
                achAccount.FirstName = ((string)entity["renvinor_firstname"]).ToString();
                achAccount.LastName = ((string)entity["renvinor_lastname"]).ToString();
                achAccount.Address1 = ((string)entity["renvinor_address"]).ToString();
                achAccount.ZipCode = ((string)entity["renvinor_zipcode"]).ToString();

                // After setData, these Contains checks pass for every field here, so each property
                // is set, to an empty string when neither record had a value.
                if (entity.Contains("renvinor_address2"))
                    achAccount.Address2 = ((string)entity["renvinor_address2"]).ToString();
                if (entity.Contains("renvinor_city"))
                    achAccount.City = ((string)entity["renvinor_city"]).ToString();
                if (entity.Contains("renvinor_state"))
                    achAccount.State = ((string)entity["renvinor_state"]).ToString();
                if (entity.Contains("renvinor_country"))
                    achAccount.Country = ((string)entity["renvinor_country"]).ToString();
                if (entity.Contains("renvinor_phonenumber"))
                    achAccount.PhoneNumber = ((string)entity["renvinor_phonenumber"]).ToString();
                if (entity.Contains("renvinor_email"))
                    achAccount.Email = ((string)entity["renvinor_email"]).ToString();
                if (entity.Contains("renvinor_bankname"))
                    achAccount.BankName = ((string)entity["renvinor_bankname"]).ToString();
                if (entity.Contains("renvinor_verify"))
                    achAccount.Verify = ((string)entity["renvinor_verify"]).ToString();
                // The two verify amounts are the only fields here that setData leaves absent when
                // neither record holds them, so for them this guard decides whether the property
                // is set.
                if (entity.Contains("renvinor_verifyamount1"))
                    achAccount.VerifyAmount1 = ((string)entity["renvinor_verifyamount1"]).ToString();
                if (entity.Contains("renvinor_verifyamount2"))
                    achAccount.VerifyAmount2 = ((string)entity["renvinor_verifyamount2"]).ToString();

                // setData never fills renvinor_isverified with a bool when it is absent from both
                // records. This cast needs the field in the target or the pre-image.
                achAccount.IsVerified = (bool)entity["renvinor_isverified"];

                strMsg = "Values were set.\r\n";
            }

            if (dataChanged)
            {
                return dataChanged;
            }
            else
            {
                // From here on no change was found: the method logs that, stamps the return
                // message, masks the account number on the target and returns false.
                strMsg = strMsg + "No data change found.";
                log.Forced(strMsg);

                if (entity.Contains("renvinor_achreturn"))
                {
                    String strText = ((string)entity["renvinor_achreturn"]).ToString();
                    // A message that was stamped before keeps only the text before its first '|',
                    // so stamps do not pile up. For example "Approved| Message Date: ...| CRM
                    // Transaction: " becomes "Approved". The text must contain a '|' whenever it
                    // contains "Message Date", and the stamp below always adds one.
                    if (strText.Contains("Message Date"))
                    {
                        int iPos = strText.IndexOf('|');
                        strText = strText.Substring(0, iPos);
                    }
                    // The stamp uses the server's local time, formatted with the current culture,
                    // and ends with an empty "CRM Transaction: " label.
                    entity["renvinor_achreturn"] = strText + "| Message Date: " + DateTime.Now.ToString() + "| CRM Transaction: ";
                }
                if (entity.Contains("renvinor_accountnumber"))
                {
                    String accountNumber = ((string)entity["renvinor_accountnumber"]).ToString();

                    // This masked check ignores case. For example "123456789" becomes "xxxx6789".
                    // An unmasked account number shorter than four characters makes Substring
                    // throw.
                    if (!accountNumber.ToLower().Contains("xxxx"))
                    { 
                        accountNumber = "xxxx" + accountNumber.Substring(accountNumber.Length - 4);
                        entity["renvinor_accountnumber"] = accountNumber.ToString();
                    }
                }
                return dataChanged;
            }

        }

        /// <summary>
        /// Get the Parameter from CRM and return its value
        /// </summary>
        /// <param name="strParameter">Name of Parameter</param>
        /// <param name="service">CRM Service</param>
        /// <param name="log">Log Object from other part of plugin</param>
        /// <returns>String value of parameter requested.</returns>
        public static string getParameter(string strParameter, IOrganizationService service, Logs log)
        {
            string strReturn = "";

            // Names are looked up in lowercase, so callers may pass any casing, but only lowercase
            // stored names can match.
            strParameter = strParameter.ToLower();

            #region Query CRM for Defined Parameter in RenviNor System Parameter
            QueryByAttribute query = new QueryByAttribute("renvinor_systemparameter");
            query.ColumnSet = new ColumnSet(new string[] { "renvinor_name", "renvinor_value" });
            query.Attributes.AddRange(new string[] { "renvinor_name" });
            query.Values.AddRange(new object[] { strParameter.ToString() });

            // The query matches renvinor_name by equality and returns only the name and value
            // columns.
            EntityCollection ecResult = service.RetrieveMultiple(query);

            // Exactly one match returns its value. No match and several matches return the two
            // sentinels, and each writes a forced log entry naming the parameter.
            if (ecResult.Entities.Count() == 0)
            {
                strReturn = "{NOTFOUND}";
                log.Forced("No Entries found for parameter " + strParameter);
            }
            else if (ecResult.Entities.Count() > 1)
            {
                strReturn = "{MORETHANONE}";
                log.Forced("More than one entry found for parameter " + strParameter);
            }
            else
            {
                // A matching row with no renvinor_value reads as not found.
                strReturn = ecResult.Entities[0].GetAttributeValue<string>("renvinor_value") ?? "{NOTFOUND}";
            }
            #endregion

            return strReturn;
        }

        /// <summary>
        /// Append a property name and value to the post URL if the value is set
        /// </summary>
        /// <param name="strPostURL">Post URL object being processed</param>
        /// <param name="strPropertyName">property name to be added</param>
        /// <param name="strValue">value of the property being added</param>
        /// <returns></returns>
        public static string appendPostURL(string strPostURL, string strPropertyName, string strValue)
        {
            // Skips both empty values and the "{NOTFOUND}" sentinel, so an unset parameter never
            // reaches the URL. For example, ("a", "k", "v") gives "a&k=v". The value is escaped,
            // so "Smith & Sons" stays one field.
            if (!string.IsNullOrWhiteSpace(strValue)    &&
                strValue != "{NOTFOUND}")
            {
                strPostURL = strPostURL + "&" + strPropertyName + "=" + Uri.EscapeDataString(strValue);
            }
            return strPostURL;
        }

        /// <summary>
        /// Mask certain information from the logging objects
        /// </summary>
        /// <param name="stringToMask">Exact string to mask</param>
        /// <param name="originalString">Original String to alter</param>
        /// <param name="isPostString">Only mask via search and replace? Sometimes information is sent via plain text not Post.</param>
        /// <param name="maskAll">Mask the entire original String</param>
        /// <returns></returns>
        public static string maskData(string stringToMask, string originalString, Boolean isPostString, Boolean maskAll)
        {
            // Without isPostString, stringToMask is ignored and originalString itself is masked. A
            // "name=value" text keeps its name and the last four characters of its value, and bare
            // text keeps its last four characters unless maskAll is set.
            if (isPostString == false)
            {
                if (originalString.Contains("="))
                {
                    // For example "acct=123456789" becomes "acct=xxxx6789". Only the text before
                    // the first '=' and the text between the first and second '=' are kept, and
                    // that value must have at least four characters.
                    String[] trimString = originalString.Split('=');
                    trimString[1] = "xxxx" + trimString[1].Substring(trimString[1].Length -4);

                    String masked = String.Empty;
                    masked = trimString[0] + "=" + trimString[1];
                    originalString = masked;
                }
                else
                {
                    // maskAll has no effect on the "name=value" form above; it applies only to
                    // bare text, where "123456789" becomes "xxxx6789", or just "xxxx" with
                    // maskAll.
                    if (!maskAll)
                        originalString = "xxxx" + originalString.Substring(originalString.Length - 4);
                    else
                        originalString = "xxxx";
                }
            }
            else
            {
                // In post mode every occurrence of "=" followed by stringToMask is replaced, so
                // the value is masked only where it comes right after an equals sign. An empty or
                // whitespace stringToMask leaves the text unchanged.
                if (!string.IsNullOrWhiteSpace(stringToMask))
                {
                    // Values shorter than five characters are always masked completely. For
                    // "a=1&acct=123456789" with stringToMask "123456789", the result is
                    // "a=1&acct=xxxx6789", and with maskAll it is "a=1&acct=xxxx".
                    if (stringToMask.Length < 5 || maskAll)
                    { 
                        if (originalString.Contains("=" + stringToMask))
                            originalString = originalString.Replace("=" + stringToMask, "=xxxx");
                    }
                    else
                    {
                        if (originalString.Contains("=" + stringToMask))
                            originalString = originalString.Replace("=" + stringToMask, "=xxxx" + stringToMask.Substring(stringToMask.Length - 4));
                    }
                }
            }

            return originalString;
        }

        /// <summary>Remove Quotes in front and back end of string, if they exist.</summary>
        /// <param name="withQuotes"></param>
        /// <returns></returns>
        public static String removeQuotes(String withQuotes)
        {
            // At most one quote is removed from each end, so a value wrapped in two quotes on each
            // side keeps its inner pair. The input needs at least one character, and at least one
            // must remain after a leading quote is removed, or Substring throws.
            if (withQuotes.Substring(0, 1) == "\"")
                withQuotes = withQuotes.Remove(0, 1);

            if (withQuotes.Substring(withQuotes.Length - 1, 1) == "\"")
                withQuotes = withQuotes.Remove(withQuotes.Length - 1, 1);

            return withQuotes;
        }

        /// <summary>
        /// Replace all occurrences of a substring
        /// </summary>
        /// <param name="completeString"></param>
        /// <param name="replaceThis"></param>
        /// <param name="replacement"></param>
        /// <returns></returns>
        public static string ReplaceCharacters(string completeString, string replaceThis, string replacement)
        {
            // Text with no occurrence is returned unchanged, and Replace swaps every occurrence,
            // not only the first.
            if (completeString.Contains(replaceThis))
            {
                completeString = completeString.Replace(replaceThis, replacement);
            }

            return completeString;
        }

        /// <summary>
        /// Masks an encryption response, copies it onto entity and returns the same entity. The
        /// response object is changed too: afterwards its account and routing numbers hold the
        /// masked form, so any later reader of the response sees only "xxxx" and the last four
        /// characters.
        /// </summary>
        public static Entity writeToEntity(Entity entity, EncryptionResponse tokenizationResponse, Logs log)
        {
            // A number keeps its last four characters after "xxxx", and an empty or missing number
            // becomes just "xxxx". A non-empty number shorter than four characters makes Substring
            // throw.
            if (!string.IsNullOrWhiteSpace(tokenizationResponse.accountNumber))
                tokenizationResponse.accountNumber = "xxxx" + tokenizationResponse.accountNumber.Substring(tokenizationResponse.accountNumber.Length - 4).ToString();
            else
                tokenizationResponse.accountNumber = "xxxx";

            if (!string.IsNullOrWhiteSpace(tokenizationResponse.routingNumber))
                tokenizationResponse.routingNumber = "xxxx" + tokenizationResponse.routingNumber.Substring(tokenizationResponse.routingNumber.Length - 4).ToString();
            else
                tokenizationResponse.routingNumber = "xxxx";

            // Messages longer than 250 characters are cut to their first 249, and a message of
            // exactly 250 is kept whole. The message must not be null.
            if (tokenizationResponse.message.Length > 250)
                tokenizationResponse.message = tokenizationResponse.message.Substring(0, 249);

            entity["renvinor_routingnumber"] = tokenizationResponse.routingNumber;
            entity["renvinor_accountnumber"] = tokenizationResponse.accountNumber;
            entity["renvinor_achreturn"] = tokenizationResponse.message;
            entity["renvinor_validtoken"] = tokenizationResponse.isValidToken;
            entity["renvinor_achtoken"] = tokenizationResponse.encryptedToken;
            entity["renvinor_datalion_ach_customertoken"] = tokenizationResponse.customerToken;
            // The verify amounts are cleared on every write, whatever updateVerify holds.
            entity["renvinor_verifyamount1"] = null;
            entity["renvinor_verifyamount2"] = null;

            // The verify text and the verified flag change only when the response asks for it, so
            // other responses leave the record's verification state as it was.
            if (tokenizationResponse.updateVerify == true)
            {
                entity["renvinor_verify"] = tokenizationResponse.verify;
                entity["renvinor_isverified"] = tokenizationResponse.isVerified;
            }


            log.Trace("Updating ACH Object");
            // Tokens are never logged: each of these lines shows "xxxx" when a token exists and
            // nothing when it is empty. The account and routing numbers logged below have already
            // been masked.
            log.Trace("Encrypted Token       " + (string.IsNullOrEmpty(tokenizationResponse.encryptedToken) ? string.Empty : "xxxx"));
            log.Trace("Customer Token        " + (string.IsNullOrEmpty(tokenizationResponse.customerToken) ? string.Empty : "xxxx"));
            log.Trace("Routing Number        " + tokenizationResponse.routingNumber);
            log.Trace("Account Number        " + tokenizationResponse.accountNumber);
            log.Trace("Message               " + tokenizationResponse.message);
            log.Trace("HTTP Code             " + tokenizationResponse.code);
            log.Trace("Result Code           " + tokenizationResponse.resultCode);
            log.Trace("Reference ID          " + tokenizationResponse.refId);
            log.Trace("Creating Transaction  " + tokenizationResponse.transactionID);
            log.Trace("Is valid Token        " + tokenizationResponse.isValidToken.ToString());
            log.Trace("Is Successful         " + tokenizationResponse.isSuccessful.ToString());
            log.Trace("Update Verify/Token   " + tokenizationResponse.updateVerify.ToString());

            if (tokenizationResponse.updateVerify)
                log.Trace("Update Verified       " + tokenizationResponse.isVerified.ToString());




            return entity;
        }
        /// <summary>
        /// Copies a transaction response onto entity and returns it. The transaction type is always
        /// option value 1, and the status is one of two option values, chosen by isSuccessful.
        /// </summary>
        public static Entity writeToTransaction(Entity entity, TransactionResponse transactionResponse, Logs log)
        {
            OptionSetValue alternativepayment = new OptionSetValue();
            alternativepayment.Value = 1;

            OptionSetValue status = new OptionSetValue();
            if (transactionResponse.isSuccessful)
                status.Value = 936710000;
            else
                status.Value = 936710001;

            // The same limit as in writeToEntity: messages over 250 characters keep their first
            // 249, and the response object itself is changed.
            if (transactionResponse.message.Length > 250)
                transactionResponse.message = transactionResponse.message.Substring(0, 249);

            entity["renvinor_transactiontype"] = alternativepayment;
            entity["renvinor_status"] = status;
            // The return order number goes to the reference id, and the order number goes to the
            // external transaction id.
            entity["renvinor_transactionreferenceid"] = transactionResponse.returnOrderNumber;
            entity["renvinor_statusmessage"] = transactionResponse.message;
            entity["renvinor_transactionid"] = transactionResponse.transactionID;
            entity["renvinor_externaltransactionid"] = transactionResponse.orderNumber;
            // Both dates come straight from the response; failTransaction sets them to the current
            // time, so a failed response can be written as well.
            entity["renvinor_transactiondate"] = transactionResponse.transactionDate;
            entity["renvinor_sentdate"] = transactionResponse.actualEnd;

            log.Trace("Creating Transaction");
            log.Trace("Status Message        " + transactionResponse.message);
            log.Trace("Creating Transaction  " + transactionResponse.transactionID);
            log.Trace("Username              " + transactionResponse.orderNumber);
            log.Trace("Transaction Date      " + transactionResponse.transactionDate.ToString());

            return entity;
        }

        /// <summary>
        /// Handle errors and information from failed encryption requests.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static EncryptionResponse failEncryption(string message, Logs log)
        {
            // The message is always force-logged and copied onto the response, with isSuccessful
            // set to false. Other fields keep whatever a new EncryptionResponse holds; if its
            // numbers are empty, writeToEntity writes "xxxx" for both.
            log.Forced(message);
            EncryptionResponse response = new EncryptionResponse();

            response.isSuccessful = false;
            response.message = message;

            return response;
        }

        /// <summary>
        /// Handle errors and information from failed transaction requests.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static TransactionResponse failTransaction(string message, Logs log)
        {
            // Works like failEncryption, but both dates are also set to the current local time, so
            // writeToTransaction always has dates to write.
            log.Forced(message);

            TransactionResponse response = new TransactionResponse();
            response.isSuccessful = false;
            response.message = message;
            response.transactionDate = DateTime.Now;
            response.actualEnd = DateTime.Now;

            return response;
        }
        /// <summary>
        /// Returns the trimmed text. An absent, null or whitespace-only value gives an empty
        /// string, and any exception from the read is swallowed and also gives an empty string, so
        /// callers never get null.
        /// </summary>
        public static String GetAttributeValue_String(String fieldName, Entity entity)
        {
            String fieldValue = String.Empty;

            try
            {
                fieldValue = entity.GetAttributeValue<String>(fieldName);
                if (string.IsNullOrWhiteSpace(fieldValue))
                    fieldValue = String.Empty;
                else
                    fieldValue = fieldValue.Trim();
            }
            catch
            {

            }

            return fieldValue;
        }
        public static Int32 GetAttributeValue_Int(String fieldName, Entity entity)
        {
            // Int32.MinValue marks a field the entity does not contain. A field that is present
            // but null reads as 0, because GetAttributeValue returns the type's default in that
            // case, and any exception from the read leaves MinValue.
            Int32 fieldValue = Int32.MinValue;

            try
            {
                if (entity.Contains(fieldName))
                    fieldValue = entity.GetAttributeValue<Int32>(fieldName);
            }
            catch
            {

            }

            return fieldValue;
        }

        /// <summary>
        /// Reads renvinor_param, a different entity from getParameter's renvinor_systemparameter.
        /// The name is XML-escaped so it cannot break the FetchXML. At most 5 rows are fetched, and
        /// the oldest of those is used when names repeat. Returns null when there is none.
        /// </summary>
        public static Entity getConfigRecord(String recordName, IOrganizationService service, Logs log)
        {

            EntityCollection configRecords = new EntityCollection();
            Entity configRecord = new Entity();

            string strFetchXML = String.Format(@"<fetch mapping='logical' top='5'>
                                                    <entity name='renvinor_param'>
                                                        <attribute name='renvinor_name' />    
                                                        <attribute name='renvinor_value' />  
                                                        <attribute name='createdon' />  
                                                        <filter type='and'>
                                                            <condition attribute='renvinor_name' operator='eq' value='{0}' />                                                          
                                                        </filter>
                                                    </entity>
                                                </fetch>", System.Security.SecurityElement.Escape(recordName));

            configRecords = service.RetrieveMultiple(new FetchExpression(strFetchXML));

            // getOldestRecord reads createdon from each row, and that is why the fetch asks for
            // this column.
            if (configRecords.Entities.Count > 1)
                configRecord = getOldestRecord(configRecords);
            else if (configRecords.Entities.Count == 0)
                configRecord = null;
            else
                configRecord = configRecords.Entities[0];

            return configRecord;
        }

        /// <summary>
        /// Needs at least one entity, each with a DateTime createdon, or the index or the cast
        /// throws; getConfigRecord calls it only with two or more rows.
        /// </summary>
        public static Entity getOldestRecord(EntityCollection ec)
        {
            Entity oldest = ec.Entities[0];

            foreach (Entity ent in ec.Entities)
            {
                DateTime dtEnt = (DateTime)ent["createdon"];
                DateTime dtOldest = (DateTime)oldest["createdon"];

                // The comparison is strict, so when several rows share the oldest time, the first
                // of them in collection order wins. For example, with times 10:00, 09:00 and
                // 09:00, the second row is returned.
                if (dtEnt < dtOldest)
                {
                    oldest = ent;
                }
            }

            return oldest;
        }

        /// <summary>
        /// Return a random string of size of the string based on the uppercase of the Alphabet
        /// </summary>
        /// <param name="size"></param>
        /// <param name="lowerCase"></param>
        /// <returns></returns>
        public static String getRandomString(int size, bool lowerCase)
        {
            // Produces size letters, one per draw, and a size of 0 gives an empty string.
            StringBuilder builder = new StringBuilder();
            char ch;

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < size; i++)
                {
                    // Each letter uses four new random bytes read as an unsigned integer, reduced
                    // modulo 26 and added to 65, the code of 'A'. For example, a draw of 27 gives
                    // 27 % 26 = 1, which is 'B'.
                    random.GetBytes(buffer);
                    ch = Convert.ToChar(65 + (int)(BitConverter.ToUInt32(buffer, 0) % 26));
                    builder.Append(ch);
                }
            }

            if (lowerCase)
                return builder.ToString().ToLower();

            return builder.ToString();
        }

        /// <summary>
        /// Find out if there is a difference between the Image and Target data, based on the account number and the verification amounts.
        /// </summary>
        /// <param name="preImage">Pre image of record</param>
        /// <param name="entity">Target entity record</param>
        /// <param name="log"></param>
        /// <returns>Returns true if there is a difference between the two</returns>
        private static bool entityDiff(Entity preImage, Entity entity, Logs log)
        {
            // The result starts as true, so an unmasked account number in the target counts as a
            // change with no further checks.
            bool dataChanged = true;

            #region check for account Number diff.
            // A number in the target is tested directly. If it starts with "xxxx", it is a masked
            // copy, and the record counts as changed only when a verification is pending: the
            // pre-image holds a verify value, the target holds both amounts, neither amount is
            // masked, the verify value is not empty and the pre-image is not yet verified. This
            // StartsWith check is case-sensitive, unlike the check in getEntityValues.
            if (entity.Contains("renvinor_accountnumber"))
            {
                String strAccountNumber = ((string)entity["renvinor_accountnumber"]).ToString();
                if (strAccountNumber.StartsWith("xxxx"))
                {
                    dataChanged = false;
                    if (preImage.Contains("renvinor_verify") && entity.Contains("renvinor_verifyamount1") && entity.Contains("renvinor_verifyamount2"))
                    {
                        dataChanged = true;
                        String value1 = ((string)entity["renvinor_verifyamount1"]).ToString();
                        String value2 = ((string)entity["renvinor_verifyamount2"]).ToString();
                        String currentValue = ((string)preImage["renvinor_verify"]).ToString();
                        // This cast needs renvinor_isverified in the pre-image whenever
                        // renvinor_verify is there. A missing or null value throws here.
                        bool bCurrentVerifyValue = (bool)preImage["renvinor_isverified"];

                        // For example, with a verify value "abc", amounts "0.12" and "0.34", and
                        // isverified false, the result stays true. If either amount were "xxxx12",
                        // or isverified were true, it would be false.
                        if (string.IsNullOrEmpty(currentValue) || value1.StartsWith("xxxx") || value2.StartsWith("xxxx"))
                        {
                            dataChanged = false;
                        }
                        else if (bCurrentVerifyValue)
                        {
                            dataChanged = false;
                        }
                    }


                }

                if (!dataChanged)
                    log.Trace("logEntryLic - No Account Number Change identified.");
                else
                    log.Trace("logEntryLic - Account Number Change identified.");

                return dataChanged;
            }
            else
            {
                if (preImage.Contains("renvinor_accountnumber"))
                {
                    // The pre-image's number is copied into the target, so getEntityValues and its
                    // masking step can later read it from the target.
                    entity["renvinor_accountnumber"] = ((string)preImage["renvinor_accountnumber"]).ToString();

                    String value = ((string)preImage["renvinor_accountnumber"]).ToString();

                    // The same masked test as above, applied to the pre-image's number; an
                    // unmasked pre-image number returns true.
                    if (value.StartsWith("xxxx"))
                    {
                        dataChanged = false;
                        if (preImage.Contains("renvinor_verify") && entity.Contains("renvinor_verifyamount1") && entity.Contains("renvinor_verifyamount2"))
                        {
                            dataChanged = true;
                            String value1 = ((string)entity["renvinor_verifyamount1"]).ToString();
                            String value2 = ((string)entity["renvinor_verifyamount2"]).ToString();
                            String currentValue = ((string)preImage["renvinor_verify"]).ToString();
                            bool bCurrentVerifyValue = (bool)preImage["renvinor_isverified"];

                            if (string.IsNullOrEmpty(currentValue) || value1.StartsWith("xxxx") || value2.StartsWith("xxxx"))
                            {
                                dataChanged = false;
                            }
                            else if (bCurrentVerifyValue)
                            {
                                dataChanged = false;
                            }
                            else
                            {
                                // This trace is written only on the branch where a pending
                                // verification counts as a change.
                                log.Trace("DataLion Transactions do not support Update through Intranet 11/29/16");
                            }
                        }
                    }

                    if (!dataChanged)
                        log.Trace("logEntryLic - No Account Number Change identified.");
                    else
                        log.Trace("logEntryLic - Account Number Change identified.");

                    return dataChanged;
                }
                else
                {
                    // With no account number in either record, nothing is copied and false is
                    // returned.
                    log.Forced("logEntryLic - No Account Number in target Entity.");
                    return false;
                }
            }
            #endregion
        }

        /// <summary>
        /// Fill a field of the target from the pre image when the target does not hold it
        /// </summary>
        /// <param name="strInput">Field being set</param>
        /// <param name="preImage">Pre image of record</param>
        /// <param name="target">Master Record of CRM</param>
        /// <param name="log">Log file</param>
        private static void setData(String strInput, Entity preImage, Entity target, Logs log)
        {
            // Exceptions are caught and force-logged, so a failed copy leaves the field unset
            // without stopping the caller.
            try
            {
                #region Check for Input in the Target
                // A field that is already in the target is left alone, even when its value is
                // null.
                if (!target.Contains(strInput))
                {
                    // The sent date is copied without checking the pre-image, so when the
                    // pre-image lacks it, the indexer throws and the catch below logs the error.
                    if (strInput == "renvinor_sentdate")
                        target[strInput] = preImage[strInput];
                    else if (preImage.Contains(strInput))
                        target[strInput] = preImage[strInput];
                    else
                    {
                        // A field missing from both records becomes an empty string, except the
                        // two verify amounts, which stay absent; getEntityValues checks them with
                        // Contains.
                        if (strInput != "renvinor_verifyamount1" && strInput != "renvinor_verifyamount2")
                            target[strInput] = string.Empty;
                    }
                }
                #endregion

            }
            catch (Exception exAll)
            {
                log.Forced("logEntryLic - Error setting data in Entity: " + exAll.ToString());
            }
        }

    }
}
