using System;
using System.Collections.Generic;
using System.Linq;
using CreditCardEncryption;
using TelriNia.PowerCharge.EncryptCreditCard.Resources;
using TelriNia.PowerCharge.EncryptCreditCard.Enums;

namespace TelriNia.PowerCharge.EncryptCreditCard.Functions
{
    public class StringHandling
    {
        /// <summary>What Functions.fncGetParameter returns for a setting that is not found (no stored value uses it).</summary>
        public const string notFoundVal = "-999";

        public StringHandling()
        {

        }
        /// <summary>
        /// This method will clean all the various characters that will not pass post to bank card certification
        /// </summary>
        /// <returns>
        /// Return the variable that now is clean based on various additional arguments.
        /// </returns>        
        public string fncCleanPostString(string strPostURL, int gatewayValue)
        {
            string[] charsToClean;
            int gateway = gatewayValue;

            ResourceStrings constants = new ResourceStrings();

            switch (gateway)
            {
                case (int)paymentGateway.etelegate:
                    charsToClean = constants.LookupPairTwo;
                    break;
                case (int)paymentGateway.beanstream:
                    charsToClean = constants.LookupPairOne;
                    break;
                case (int)paymentGateway.moneris:
                    charsToClean = constants.LookupPairThree;
                    break;
                // etelegate, beanstream and moneris are the only gateways with their own lists;
                // every other value, including unknown numbers, falls back to LookupPairOne.
                default: //default will cover all but the 3 above as the services are return the same clean list.
                    charsToClean = constants.LookupPairOne;
                    break;
            }

            // Entries are removed in list order, so a removal can join characters into a later
            // entry and that entry is removed as well.
            foreach (string replaceThis in charsToClean)
            {
                strPostURL = ReplaceCharacters(strPostURL, replaceThis, string.Empty);
            }

            return strPostURL;
        }

        public string HexStrip_BeanStream(string beginHex, string hexString)
        {
            if (hexString.Contains(beginHex))
            {
                int hexLocation = 0;
                string tempResult = "";
                string hexCode = "";
                string charToReplace = "";

                hexLocation = hexString.IndexOf(beginHex);
                // Assumes the marker is one character long and is followed by two hex digits; a
                // marker at the end of the string or a non-hex pair throws.
                hexCode = hexString.Substring((hexLocation + 1), 2);
                charToReplace = (Convert.ToChar(Int32.Parse(hexCode, System.Globalization.NumberStyles.HexNumber))).ToString();

                // Replace removes every copy of this same escape at once, so each recursion
                // handles one distinct hex code, e.g. "%41%41" to "AA".
                tempResult = hexString.Replace(beginHex + hexCode, charToReplace);

                //check if there are more & HEX 
                if (tempResult.Contains(beginHex))
                {
                    // If a decoded character is itself the marker, the recursion decodes it again
                    // on the next pass.
                    tempResult = HexStrip_BeanStream(beginHex, tempResult);
                    tempResult = tempResult.Trim();
                    return tempResult;
                }
                else
                {
                    tempResult = tempResult.Trim();
                    return tempResult;
                }
            }
            else
            {
                hexString = hexString.Trim();
                return hexString;
            }
        }


        /// <summary>
        /// Mask the data returned from the plugin. This could be a url string, a complete url, etc.
        /// </summary>
        /// <returns>
        /// MaskData masked - Complete database field value with sensitive data removed.
        /// </returns>
        public string MaskData(string stringToMask, string originalString, bool isPostString, bool maskAll)
        {
            if (!isPostString)
            {
                if (originalString.Contains('='))
                {
                    string[] nameValue;
                    string maskComplete = "";
                    nameValue = originalString.Split('=');
                    // Only the text between the first and second '=' is kept and masked; anything
                    // after a second '=' is dropped. A value of under 4 characters is masked whole,
                    // a longer one keeps its last 4, e.g. "card=4111111111111111" becomes "card=" + MASKED + "1111".
                    nameValue[1] = CommonStrings.MASKED + (nameValue[1].Length < 4 ? "" : nameValue[1].Substring(nameValue[1].Length - 4, 4));
                    maskComplete = nameValue[0] + "=" + nameValue[1];

                    originalString = maskComplete;
                }
                else
                {
                    if (!maskAll)
                        originalString = CommonStrings.MASKED + (originalString.Length < 4 ? "" : originalString.Substring(originalString.Length - 4, 4));
                    else
                        originalString = CommonStrings.MASKED;
                }
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(stringToMask))
                {
                    //check if we HAVE to mask character over 5 - but maskAll overrides
                    if ((stringToMask.Length < 5) | maskAll)
                    {
                        // Short values (under 5 characters) or maskAll replace the whole value
                        // after '=' with MASKED, so a tail of 4 would not reveal almost all of it.
                        if (originalString.Contains('=' + stringToMask))
                            originalString = originalString.Replace('=' + stringToMask, '=' + CommonStrings.MASKED);
                    }
                    else //we need to mask just the required amount
                    {
                        // Every occurrence of "=value" is replaced, not only the first, and a
                        // value that merely starts another value with the same prefix is masked
                        // inside it too.
                        if (originalString.Contains('=' + stringToMask))
                            originalString = originalString.Replace('=' + stringToMask, '=' + CommonStrings.MASKED + stringToMask.Substring(stringToMask.Length - 4, 4));
                    }
                }
            }

            return originalString;
        }

        /// <summary>
        /// Replace the string characters passed into function passing back the modified string.
        /// </summary>
        /// <returns>
        /// ReplaceCharacters completeString - string - all characters replaced as the replaceThis and replacement methods have requested.
        /// </returns>
        public string ReplaceCharacters(string completeString, string replaceThis, string replacement)
        {
            // Contains throws when replaceThis is null, and Replace throws when it is empty.
            if (completeString.Contains(replaceThis))
            {
                completeString = completeString.Replace(replaceThis, replacement);
            }

            return completeString;
        }

        /// <summary>
        /// Remove the preceding and ending quotes from strings that have been found in strings that could have quote characters.
        /// </summary>
        /// <returns>
        /// RemoveQuotes withoutQuotes - string - preceding and ending quotation characters removed
        /// </returns>
        public string RemoveQuotes(string withQuotes)
        {
            // A null input throws; an empty string, or a lone quote once stripped, is returned empty.
            if (withQuotes.Length > 0 && withQuotes.Substring(0, 1) == ((char)34).ToString()) //remove preceding quotation
                withQuotes = withQuotes.Remove(0, 1);

            if (withQuotes.Length > 0 && withQuotes.Substring(withQuotes.Length - 1, 1) == ((char)34).ToString()) //remove ending quotation
                withQuotes = withQuotes.Remove(withQuotes.Length - 1, 1);

            return withQuotes;
        }


    }
}
