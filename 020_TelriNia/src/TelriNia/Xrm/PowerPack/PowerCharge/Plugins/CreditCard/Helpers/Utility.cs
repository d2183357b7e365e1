/*
 * Static helpers for credit-card plugins: they check registration, seed key parameter records,
 * gather card fields from a target entity and its pre-image, mask card data, and write
 * tokenization and transaction results back onto entities. Parameter records are found by name
 * through getParameter and getConfigRecord, and checkEncryptionKeys creates any record that
 * getParameter reports missing. getEntityValues first asks checkForKeysInSecureString whether the
 * card number still needs securing, then fills blanks on the target from the pre-image through
 * copyPropertyFromPreOrDefault; when there is nothing to secure it masks the number, clears the
 * CVV and stamps the message instead. Encryption and transaction responses go onto entities
 * through writeToEntity and writeToTransaction, and failEncryption and failTransaction build
 * unsuccessful responses of the same types.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Models;
using TelriNia.Xrm.PowerPack.Registration;
using Microsoft.Xrm.Sdk.Query;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;


namespace TelriNia.Xrm.PowerPack.PowerCharge.Plugins.CreditCard.Helpers
{
    /// <summary>
    /// All methods are static, so the shared instance below carries no state of its own.
    /// </summary>
    public class Utility
    {
        private static Utility _utility;
        /// <summary>
        /// Created on the first read of Instance and returned on every later read.
        /// </summary>
        public static Utility Instance
        {
            get
            {
                if (_utility == null)
                    _utility = new Utility();

                return _utility;
            }
        }

        /// <summary>
        /// Builds a license status from the registration-key parameter record and the embedded
        /// public key, and throws NoCurrentRegistrationException carrying the status message when
        /// the current registration is not confirmed.
        /// </summary>
        public static void checkRegistration(IOrganizationService service, IServiceProvider serviceProvider, IPluginExecutionContext context, Logs log)
		{
			var licenseKey =
				new LicenseKeyStatus(new ConfigEntityInfo
				{
					EntityName = Constants.PowerChargePowerParam,
					NameField = Constants.PowerParamName,
					ValueField = Constants.PowerParamValue,
					NameFieldValue = Constants.RegistrationKeyName
				},
				Constants.RegistrationPublicKey, serviceProvider);

			// The reason is logged before the throw, so the log holds it alongside the exception's
			// message.
			if (!licenseKey.CurrentRegistrationConfirmed)
			{
				log.Forced("Not registered");
				throw new NoCurrentRegistrationException(licenseKey.StatusMessage);
			}

		}
        /// <summary>
        /// Ensures the three key parameter records exist. Only a NoParamFound result creates a
        /// record; an existing value or a TooManyParamFound result leaves things as they are.
        /// </summary>
        public static void checkEncryptionKeys(IOrganizationService service, Logs log)
        {
            log.Trace("reveired into the checkEncryptionKeys");

            //check to see if the encryption key attributes exists, if not create them
            var encryptionKey = getParameter(Constants.PowerChargeEncryptionKey, service, log);
            var signatureKey = getParameter(Constants.PowerChargeSignatureKey, service, log);
            var exportedKey = getParameter(Constants.PowerChargeExportedKey, service, log);
            

            // The encryption key is 16 random characters, each from A to Z.
            if (encryptionKey == Constants.NoParamFound)
            {
                encryptionKey = "";
                var PowerChargePowerParams = new Entity(Constants.PowerChargePowerParam);
                PowerChargePowerParams[Constants.PowerParamName] = Constants.PowerChargeEncryptionKey;
                encryptionKey = getRandomString(16, false).ToUpper();

                PowerChargePowerParams[Constants.PowerParamValue] = encryptionKey.ToString();

                service.Create(PowerChargePowerParams);

                log.Info("PowerCharge_Encryption_Key created.");
            }
            // The signature key comes from the same generator with 32 characters.
            if (signatureKey == Constants.NoParamFound)
            {
                signatureKey = "";
                var PowerChargePowerParams = new Entity(Constants.PowerChargePowerParam);
                PowerChargePowerParams[Constants.PowerParamName] = Constants.PowerChargeSignatureKey;
                signatureKey = getRandomString(32, false).ToUpper();

                PowerChargePowerParams[Constants.PowerParamValue] = signatureKey.ToString();

                Guid recordGuid = service.Create(PowerChargePowerParams);
                log.Info("PowerCharge_Signature_Key created.");
            }
            // The exported key starts as the placeholder TMP rather than random text.
            if (exportedKey == Constants.NoParamFound)
            {
                var PowerChargePowerParam = new Entity(Constants.PowerChargePowerParam);
                PowerChargePowerParam[Constants.PowerParamName] = Constants.PowerChargeExportedKey;
                PowerChargePowerParam[Constants.PowerParamValue] = "TMP";
                exportedKey = "TMP";
                Guid recordGuid = service.Create(PowerChargePowerParam);
                log.Info("PowerCharge_Exported_Key created.");
            }
        }
        /// <summary>
        /// Returns true when the card number still needs securing, and in that case fills blanks on
        /// the target from the pre-image and loads card. When false, card is left untouched and the
        /// target is prepared for a save with nothing to secure: message stamped, number masked,
        /// CVV cleared. The keys check runs first because it may copy the card number from the
        /// pre-image onto the target.
        /// </summary>
        public static bool getEntityValues(CreditCardRecordItem card, Entity entity, Entity preImage, Logs log)
        {
            
            bool containsKeys = checkForKeysInSecureString(preImage, entity, log);
            string log_Message = string.Empty;

            // Runs on both paths, so the name on card ends up on the target, either from the
            // pre-image or as an empty string.
            copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardNameOnCard, ref log);
            log.Info("card.NameOnCard: ");
           

            if (!containsKeys)
            {
                // The stored message is copied in so the stamping step below rewrites it instead
                // of finding no message.
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_MESSAGE, ref log);
                containsKeys = false;
            }
            else
            {
                
                //get the values from the original encrypted entity
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardContact, ref log);
                // An update that sends only some fields still yields a complete card, since every
                // field the target lacks is taken from the stored pre-image.
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardAccount, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardType, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardNumber, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardExpirationMonth, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardYear, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardCVV, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardOwner, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardCustomerToken, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardFirstName, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardLastName, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardAddress1, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardZip, ref log);

                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardAddress2, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardCity, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardState, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardCountry, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardPhoneNumber, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, Constants.FIELD_CreditCardEmail, ref log);
                copyPropertyFromPreOrDefault(ref preImage, ref entity, "powercharge_gateway", ref log);
                
                
                // Token values are read from the pre-image only, and Token starts out equal to the
                // encrypted token.
                if (preImage.Contains(Constants.FIELD_CreditCardEncryptedToken))
                {
                    card.EncryptedToken = preImage[Constants.FIELD_CreditCardEncryptedToken].ToString().Trim(); //EncryptedToken
                    card.Token = card.EncryptedToken;
                }
                // A missing validity flag counts as an invalid token.
                if (preImage.Contains(Constants.FIELD_CreditCardIsValidToken))
                    card.IsValidToken = Convert.ToBoolean(preImage[Constants.FIELD_CreditCardIsValidToken]); //IsValidToken
                else
                    card.IsValidToken = false;
                // These fields are indexed directly because the copy step above has already set
                // them, either from the pre-image or to an empty string. Month and year are read
                // as int, so a copied empty string gives the Int32.MinValue sentinel.
                card.NameOnCard = entity[Constants.FIELD_CreditCardNameOnCard].ToString();//NameOnCard
                card.CardNumber = entity[Constants.FIELD_CreditCardNumber].ToString();//CardNumber
                card.ExpirationMonth = GetAttributeValue_Int(Constants.FIELD_CreditCardExpirationMonth, entity);//ExpirationMonth
                card.ExpirationYear = GetAttributeValue_Int(Constants.FIELD_CreditCardYear, entity);//ExpirationYear
                card.CustomerToken = entity[Constants.FIELD_CreditCardCustomerToken].ToString();//CustomerToken
                card.FirstName = entity[Constants.FIELD_CreditCardFirstName].ToString();//FirstName
                card.LastName = entity[Constants.FIELD_CreditCardLastName].ToString();//LastName
                card.Address1 = entity[Constants.FIELD_CreditCardAddress1].ToString();//Address1
                card.ZipCode = entity[Constants.FIELD_CreditCardZip].ToString();//ZipCode
                //check if the secure values are contained within the post entity
                if (entity.Contains(Constants.FIELD_CreditCardCVV))
                    card.CCV = entity[Constants.FIELD_CreditCardCVV].ToString();//CCV
                // These optional fields are read only when present; after the copy step they hold
                // the pre-image value or an empty string.
                if (entity.Contains(Constants.FIELD_CreditCardAddress2))
                    card.Address2 = entity[Constants.FIELD_CreditCardAddress2].ToString();//Address2
                if (entity.Contains(Constants.FIELD_CreditCardCity))
                    card.City = entity[Constants.FIELD_CreditCardCity].ToString();//City
                if (entity.Contains(Constants.FIELD_CreditCardState))
                    card.State = entity[Constants.FIELD_CreditCardState].ToString();//State
                if (entity.Contains(Constants.FIELD_CreditCardCountry))
                    card.Country = entity[Constants.FIELD_CreditCardCountry].ToString();//Country
                if (entity.Contains(Constants.FIELD_CreditCardPhoneNumber))
                    card.PhoneNumber = entity[Constants.FIELD_CreditCardPhoneNumber].ToString();//PhoneNumber
                if (entity.Contains(Constants.FIELD_CreditCardEmail))
                    card.Email = entity[Constants.FIELD_CreditCardEmail].ToString();//Email

                log_Message = "Entity Created: ";

            }
            if (containsKeys)
            {
                log_Message += "\n Keys found";
                return containsKeys;
            }
            else
            {
                log_Message += "\n Keys not found";
                log.Forced(log_Message);

                
                // When the message already carries an earlier stamp, everything from the character
                // before the first pipe onward is cut before the new stamp with the current time
                // is appended. For a message whose first pipe sits at index 6, Substring(0, 5)
                // keeps the first five characters and also drops the character just before the
                // pipe.
                if (entity.Contains(Constants.FIELD_MESSAGE))
                {
                    string message = entity[Constants.FIELD_MESSAGE].ToString();
                    if (message.Contains("encrypted at"))
                    {
                        int firstpipe = message.IndexOf('|');
                        message = message.Substring(0, firstpipe - 1);
                    }
                    entity[Constants.FIELD_MESSAGE] = message + Constants.MSG_ENDeCRYPT + System.DateTime.Now.ToString() + Constants.MSG_ENDeCRYPTended;
                }
                if (entity.Contains(Constants.FIELD_CreditCardNumber))
                {
                    string ccNum = entity[Constants.FIELD_CreditCardNumber].ToString();
                    // A number that already contains the ALLSTARS marker, compared in lower case,
                    // is left alone; any other becomes cc_Mask followed by its last four
                    // characters, so 4111111111111111 becomes cc_Mask plus 1111.
                    if (!ccNum.ToLower().Contains(Constants.ALLSTARS))
                    {
                        ccNum = Constants.cc_Mask + ccNum.Substring(ccNum.Length - 4);
                        entity[Constants.FIELD_CreditCardNumber] = ccNum.ToString();
                    }
                }
                
                // The CVV is cleared on this path whether or not the target carried one.
                entity[Constants.FIELD_CreditCardCVV] = String.Empty;

                return containsKeys;
            }
        }

        /// <summary>
        /// Looks up a parameter record by its name, lowercased first, and returns its value as
        /// text, NoParamFound when no record matches, or TooManyParamFound when more than one does.
        /// Callers compare against those two constants instead of catching an error.
        /// </summary>
        public static string getParameter(string strParameter, IOrganizationService service, Logs log)
        {
            string result = "";
            strParameter = strParameter.ToLower();
            QueryByAttribute query = new QueryByAttribute(Constants.PowerChargePowerParam);
            query.ColumnSet = new ColumnSet(Constants.PowerParamName, Constants.PowerParamValue);
            query.Attributes.AddRange(Constants.PowerParamName);
            query.Values.AddRange(strParameter.ToString());
            EntityCollection ecResult = service.RetrieveMultiple(query);
            // Creating the missing record is left to the caller, as checkEncryptionKeys does.
            if (ecResult.Entities.Count() == 0) // a key doesn't exist, create it
            {
                result = Constants.NoParamFound;
                log.Forced("creating " + strParameter);
            }
            else if (ecResult.Entities.Count() > 1)
            {
                result = Constants.TooManyParamFound;
                log.Forced("ERROR: More than one " + strParameter);
            }
            else
            {
                result = ecResult.Entities[0].Attributes[Constants.PowerParamValue].ToString();
            }

            return result;
        }

        /// <summary>
        /// Appends name and value only when the value is not blank and not NoParamFound, so missing
        /// parameters add nothing. strPropertyName must carry its own separator: ("a=1", "&amp;b=",
        /// "2") gives "a=1&amp;b=2".
        /// </summary>
        public static string appendPostURL(string strPostURL, string strPropertyName, string strValue)
        {
            if (!String.IsNullOrWhiteSpace(strValue) && strValue != Constants.NoParamFound)
            {
                strPostURL = strPostURL + strPropertyName + strValue;
            }
            return strPostURL;
        }
        /// <summary>
        /// Works in two modes. Without isPostString, originalString itself is masked and
        /// stringToMask is not read; with it, each occurrence of "=" followed by stringToMask
        /// inside originalString is replaced.
        /// </summary>
        public static string maskData(string stringToMask, string originalString, bool isPostString, bool maskAll)
        {
            if (!isPostString)
            {
                // A key=value string keeps its key and masks the value down to its last four
                // characters, so num=4111111111111111 becomes num= followed by cc_Mask and 1111;
                // maskAll is not consulted in this branch.
                if (originalString.Contains('='))
                {
                    string[] workingStringArray;
                    string finalValue = "";
                    workingStringArray = originalString.Split('=');
                    workingStringArray[1] = Constants.cc_Mask + workingStringArray[1].Substring(workingStringArray[1].Length - 4);
                    finalValue = workingStringArray[0] + "=" + workingStringArray[1];
                    originalString = finalValue;
                }
                else
                {
                    // A bare value keeps its last four characters unless maskAll asks for the mask
                    // alone.
                    if (!maskAll)
                        originalString = Constants.cc_Mask + originalString.Substring(originalString.Length - 4);
                    else
                        originalString = Constants.cc_Mask;
                }
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(stringToMask))
                {
                    // Values under five characters, or any value when maskAll is set, are replaced
                    // completely, so cvv=123 becomes cvv=XXXX.
                    if ((stringToMask.Length < 5) || maskAll)
                    {
                        if (originalString.Contains('=' + stringToMask))
                            originalString = originalString.Replace('=' + stringToMask, "=XXXX");
                    }
                    else
                    {
                        // Longer values keep their last four: with stringToMask 123456789,
                        // card=123456789&x=1 becomes card=XXXX6789&x=1.
                        if (originalString.Contains('=' + stringToMask))
                            originalString = originalString.Replace('=' + stringToMask, "=XXXX" + stringToMask.Substring(stringToMask.Length - 4));
                    }
                }
            }
            return originalString;
        }
        /// <summary>
        /// Drops at most one double quote at each end, so "abc" becomes abc and a doubled pair
        /// loses only its outer quotes. The input must be at least one character long, since
        /// Substring(0, 1) throws on an empty string.
        /// </summary>
        public static string removeQuotes(string withQuotes)
        {
            if (withQuotes.Substring(0, 1) == '"'.ToString()) //exclude the first quote
            {
                withQuotes = withQuotes.Remove(0, 1);
            }
            if (withQuotes.Substring(withQuotes.Length - 1, 1) == '"'.ToString()) //exclude the last quote
            {
                withQuotes = withQuotes.Remove(withQuotes.Length - 1, 1);
            }
            return withQuotes;
        }
        /// <summary>
        /// Replaces every occurrence; replaceThis must not be empty, because String.Replace rejects
        /// an empty search value.
        /// </summary>
        public static string ReplaceCharacters(string completeString, string replaceThis, string replacement)
        {
            if (completeString.Contains(replaceThis))
            {
                completeString = completeString.Replace(replaceThis, replacement);
            }
            return completeString;
        }

        /// <summary>
        /// Copies a tokenization response onto the card entity: the stored number is masked, the
        /// CVV cleared, and the tokens, validity flag, last-digits field and message set from the
        /// response. The response object is changed as well, so afterwards its card number and
        /// message hold the masked and truncated forms.
        /// </summary>
        public static Entity writeToEntity(Entity entity, EncryptionResponse tokenizationResponse, Logs log)
        {

            // A card number of 4111111111111111 is stored as cc_Mask plus 1111; a blank one
            // becomes cc_Mask alone.
            if (!String.IsNullOrWhiteSpace(tokenizationResponse.cardNumber))
                tokenizationResponse.cardNumber = Constants.cc_Mask + tokenizationResponse.cardNumber.Substring(tokenizationResponse.cardNumber.Length - 4).ToString();
            else
                tokenizationResponse.cardNumber = Constants.cc_Mask;

            // Any message over 250 characters is cut to its first 249. For example, a
            // 300-character message keeps characters 0 through 248. A response from no gateway
            // has no message.
            if (tokenizationResponse.message != null && tokenizationResponse.message.Length > 250)
                tokenizationResponse.message = tokenizationResponse.message.Substring(0, 249);

            entity[Constants.Field_Last4] = tokenizationResponse.MaskedCardDigits;
            entity[Constants.FIELD_CreditCardNumber] = tokenizationResponse.cardNumber; // mask the entity credit card number for top level forms.
            entity[Constants.FIELD_CreditCardCVV] = String.Empty;
            entity[Constants.FIELD_MESSAGE] = tokenizationResponse.message;
            entity[Constants.FIELD_CreditCardIsValidToken] = tokenizationResponse.isValidToken;
            entity[Constants.FIELD_CreditCardEncryptedToken] = tokenizationResponse.encryptedToken;
            entity[Constants.FIELD_CreditCardCustomerToken] = tokenizationResponse.customerToken;

            log.Trace("tokenized written to entity");
            // Tokens are reported only as set or none, so their contents do not appear in the
            // trace.
            log.Trace("\t encrypted Token: " + (String.IsNullOrEmpty(tokenizationResponse.encryptedToken) ? "none" : "set"));
            log.Trace("\t Customer Token: " + (String.IsNullOrEmpty(tokenizationResponse.customerToken) ? "none" : "set"));
            // The number traced here is the masked form produced above.
            log.Trace("\t Card Number: " + tokenizationResponse.cardNumber);
            log.Trace("\t message: " + tokenizationResponse.message);
            log.Trace("\t code: " + tokenizationResponse.code);
            log.Trace("\t resultCode: " + tokenizationResponse.resultCode);
            log.Trace("\t refId: " + tokenizationResponse.refId);
            log.Trace("\t transactionID: " + tokenizationResponse.transactionID);
            log.Trace("\t f4l4: " + tokenizationResponse.MaskedCardDigits);
            log.Trace("\t isValidToken: " + tokenizationResponse.isValidToken.ToString());
            log.Trace("\t isSuccessful: " + tokenizationResponse.isSuccessful.ToString());


            return entity;
        }

        /// <summary>
        /// Writes a transaction response onto a transaction entity: the record is marked active
        /// with option value 1, and the status is Responded for a successful response and Rejected
        /// otherwise.
        /// </summary>
        public static Entity writeToTransaction(Entity entity, TransactionResponse transactionResponse, Logs log)
        {
            OptionSetValue active = new OptionSetValue();
            active.Value = 1;

            OptionSetValue transactionStatus = new OptionSetValue();
            if (transactionResponse.isSuccessful)
                transactionStatus.Value = (int)Enums.TransactionStatusEnum.Responded;
            else
                transactionStatus.Value = (int)Enums.TransactionStatusEnum.Rejected;


            // The message must be non-null here. One over 250 characters keeps its first 249, so a
            // 251-character message loses its last two characters.
            if (transactionResponse.message.Length > 250)
                transactionResponse.message = transactionResponse.message.Substring(0, 249);

            entity[Constants.FIELD_RecordActive] = active;
            entity[Constants.FIELD_TransactionStatus] = transactionStatus;
            entity[Constants.FIELD_DuplicateTransaction] = transactionResponse.returnOrderNumber;
            entity[Constants.FIELD_MESSAGE] = transactionResponse.message;
            entity[Constants.FIELD_TransactionID] = transactionResponse.transactionID;
            entity[Constants.FIELD_OrderNumber] = transactionResponse.orderNumber;
            // Both dates come from the response; failTransaction fills them with the current time,
            // so failed responses carry them too.
            entity[Constants.FIELD_TransactionDate] = transactionResponse.transactionDate;
            entity[Constants.FIELD_TransactionEnd] = transactionResponse.actualEnd;


            log.Trace("transaction written to entity");
            log.Trace("\t message: " + transactionResponse.message);
            log.Trace("\t transactionID: " + transactionResponse.transactionID);
            log.Trace("\t orderNumber: " + transactionResponse.orderNumber);
            log.Trace("\t transactionDate: " + transactionResponse.transactionDate.ToString());


            return entity;
        }
        /// <summary>
        /// Logs the message, then returns an encryption response marked unsuccessful that carries
        /// only that message.
        /// </summary>
        public static EncryptionResponse failEncryption(string message, Logs log)
        {
            log.Forced(message);
            EncryptionResponse encryption = new EncryptionResponse();
            encryption.isSuccessful = false;
            encryption.message = message;
            return encryption;
        }
        /// <summary>
        /// Logs the message, then returns an unsuccessful transaction response with the message and
        /// both dates set to the current local time.
        /// </summary>
        public static TransactionResponse failTransaction(string message, Logs log)
        {
            log.Forced(message);
            TransactionResponse transaction = new TransactionResponse();
            transaction.isSuccessful = false;
            transaction.message = message;
            transaction.transactionDate = System.DateTime.Now;
            transaction.actualEnd = System.DateTime.Now;
            return transaction;
        }
        
        /// <summary>
        /// Returns the trimmed string value, or an empty string when the attribute is missing,
        /// null, blank or not a string; the type mismatch throws inside GetAttributeValue and is
        /// swallowed by the catch.
        /// </summary>
        public static string GetAttributeValue_String(string fieldName, Entity entity)
        {
            string returnValue = string.Empty;
            try
            {
                returnValue = entity.GetAttributeValue<string>(fieldName);
                if (string.IsNullOrWhiteSpace(returnValue))
                {
                    switch (fieldName)
                    {
                        default:
                            returnValue = string.Empty;
                            break;
                    }
                }
                else
                    returnValue = returnValue.Trim();
            }
            catch
            {
                //Do Nothing because the attribute has not been found.
            }
            return returnValue;
        }
        /// <summary>
        /// Stays at Int32.MinValue when the attribute is absent or cannot be read as an int,
        /// because the failed cast is caught.
        /// </summary>
        public static int GetAttributeValue_Int(string fieldName, Entity entity)
        {
            int returnValue = Int32.MinValue;
            try
            {
                if (entity.Contains(fieldName))
                {
                    returnValue = entity.GetAttributeValue<int>(fieldName);
                }
            }
            catch
            {
                //Do Nothing because the attribute has not been found.
            }
            return returnValue;
        }

        /// <summary>
        /// Fetches configuration parameter records whose name equals recordName and returns null
        /// for none, the record itself for exactly one, or the oldest by createdon for several.
        /// SecurityElement.Escape turns quotes, ampersands and angle brackets in the name into XML
        /// entities, so the name stays inside the value attribute of the FetchXML.
        /// </summary>
        public static Entity getConfigRecord(string recordName, IOrganizationService service, Logs log)
        {
            EntityCollection ec = new EntityCollection();
            Entity retVal = new Entity();

            
            string fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                                            <entity name='cr4a7_powercharge_configurationparam'>
                                            <attribute name='cr4a7_power_configurationparamid' />
                                            <attribute name='cr4a7_value' />
                                            <attribute name='createdon' />
                                            <filter type='and'>
                                            <condition attribute='cr4a7_name' operator='eq' value='{0}' />
                                            </filter>
                                            </entity>
                                            </fetch>", SecurityElement.Escape(recordName));
            ec = service.RetrieveMultiple(new FetchExpression(fetch));
            // Duplicates are tolerated rather than reported; the earliest-created record wins.
            if (ec.Entities.Count > 1)

                retVal = getOldestRecord(ec);

            else if (ec.Entities.Count == 0)
                retVal = null;

            else
                retVal = ec.Entities[0];
            return retVal;
        }
        /// <summary>
        /// Scans for the smallest createdon. ec must hold at least one record and every record must
        /// carry createdon, since the first element is read directly and each value is cast to
        /// DateTime; on a tie the earlier record in the collection is kept because the comparison
        /// is strict.
        /// </summary>
        public static Entity getOldestRecord(EntityCollection ec)
        {
            Entity retVal = ec.Entities[0];
            foreach (Entity e in ec.Entities)
            {
                if ((DateTime)e["createdon"] < (DateTime)retVal["createdon"])
                    retVal = e;
            }
            return retVal;
        }
        /// <summary>
        /// Each character comes from four fresh random bytes read as an unsigned integer, taken
        /// modulo 26 and added to 65, giving A through Z; a value of 27 gives 1 and so B. lowerCase
        /// folds the result to a through z, and size 0 gives an empty string.
        /// </summary>
        public static string getRandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < size; i++)
                {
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
        /// Returns true only when a card number is available and does not start with ALLSTARS. If
        /// the target lacks a number, the pre-image number is copied onto the target first, so
        /// callers find it there afterwards; with no number on either, the problem is logged and
        /// false is returned.
        /// </summary>
        private static bool checkForKeysInSecureString(Entity preImage, Entity entity, Logs log)
        {
            bool returnBool = true;

            if (entity.Contains(Constants.FIELD_CreditCardNumber))
            {
                string ccNum = entity[Constants.FIELD_CreditCardNumber].ToString();
                if (ccNum.StartsWith(Constants.ALLSTARS))
                {
                    // The name on card is read only for the trace message.
                    string nameOnCard = string.Empty;
                    if (preImage.Contains(Constants.FIELD_CreditCardNameOnCard))
                        nameOnCard = preImage[Constants.FIELD_CreditCardNameOnCard].ToString();

                    string tryToEncrypt = "Credit Card info for " + nameOnCard + " is already secured. It will not be resaved.";
                    log.Trace(tryToEncrypt);
                    returnBool = false;
                }
                return returnBool;
            }
            else
            {
                if (preImage.Contains(Constants.FIELD_CreditCardNumber))
                {
                    entity[Constants.FIELD_CreditCardNumber] = preImage[Constants.FIELD_CreditCardNumber].ToString();

                    string ccNum = preImage[Constants.FIELD_CreditCardNumber].ToString();
                    string nameOnCard = string.Empty;
                    if (preImage.Contains(Constants.FIELD_CreditCardNameOnCard))
                        nameOnCard = preImage[Constants.FIELD_CreditCardNameOnCard].ToString();
                    if (ccNum.StartsWith(Constants.ALLSTARS))
                    {
                        string tryToEncrypt = "Credit Card info for " + nameOnCard + " is already secured. It will not be resaved.";
                        log.Trace(tryToEncrypt);
                        returnBool = false;
                    }

                }
                else
                {
                    string tryToEncrypt = "Credit Card info does not exist. It [CreditCardNumber] is required before it can be encrypted. ";
                    log.Forced(tryToEncrypt);
                    return false;
                }


                return returnBool;
            }
        }

        /// <summary>
        /// Encrypts UTF-8 text with BouncyCastle's RSA engine under the public key built from
        /// Constants.modulus and Constants.exponent, which BigInteger parses as decimal strings.
        /// The input is cut into chunks of the engine's input block size, each chunk becomes a full
        /// output block, and the blocks are joined and Base64-encoded. For a 2048-bit modulus the
        /// input block is 255 bytes and the output block 256, so a 300-byte input yields two
        /// blocks, 512 bytes, before encoding.
        /// </summary>
        private static string encryptRsa(string inputValue)
        {
            try
            {
                RsaKeyParameters parameters = new RsaKeyParameters(false, new BigInteger(Constants.modulus), new BigInteger(Constants.exponent));
                byte[] InputBytes = System.Text.Encoding.UTF8.GetBytes(inputValue);

                RsaEngine engine = new RsaEngine();
                engine.Init(true, parameters);
                int blockSize = engine.GetInputBlockSize();
                List<byte> encryptedByteList = new List<byte>();
                for (int i = 0; i < InputBytes.Length; i += blockSize)
                {
                    encryptedByteList.AddRange(engine.ProcessBlock(InputBytes, i, Math.Min(blockSize, InputBytes.Length - i)));
                }
                return Convert.ToBase64String(encryptedByteList.ToArray());
            }
            catch (Exception exe)
            {
                // Any failure is rethrown as a plain Exception whose message is the original's
                // full text, stack trace included.
                throw new Exception(exe.ToString());
            }
        }

        /// <summary>
        /// Fills one attribute on the target only when the target lacks it. The owner is copied
        /// from the pre-image unconditionally, so a pre-image without an owner throws into the
        /// catch; other fields take the pre-image value when present and otherwise an empty string,
        /// except contact and account, which stay absent. Errors are logged and not rethrown, so
        /// one failed field does not stop the rest.
        /// </summary>
        private static void copyPropertyFromPreOrDefault(ref Entity preImage, ref Entity entity, string property, ref Logs log)
        {
            try
            {
                if (entity.Contains(property) == false)
                {
                    if (property == Constants.FIELD_CreditCardOwner)
                        entity[property] = preImage[property];
                    else if (preImage.Contains(property))
                        entity[property] = preImage[property];
                    else if (property != Constants.FIELD_CreditCardContact && property != Constants.FIELD_CreditCardAccount)
                        entity[property] = string.Empty;
                }
            }
            catch (Exception exe)
            {
                log.Forced("Exception thrown copying the " + property + " property. ERROR: " + exe);
            }
        }
    }
}
