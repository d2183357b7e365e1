using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk;

namespace TelriNia.PowerCharge.ProcessCreditCard.Functions
{
    using AchPayments;

    public class StringHandling
    {
        public string MaskData(string stringToMask, string originalString, bool isPostString, bool maskAll)
        {
            if (!isPostString)
            {
                if (originalString.Contains('='))
                {
                    string[] originalstringarray;
                    string maskedString = "";

                    originalstringarray = originalString.Split('=');
                    originalstringarray[1] = StringResources.GetString(16352) + originalstringarray[1].Substring(originalstringarray[1].Length - 4);
                    maskedString = originalstringarray[0] + StringResources.GetString(2749) + originalstringarray[1];
                    originalString = maskedString;
                }
                else
                    if (!maskAll)
                        originalString = StringResources.GetString(16352) + originalString.Substring(originalString.Length - 4);
                    else
                        originalString = StringResources.GetString(16352);
            }
            else
                if (!string.IsNullOrWhiteSpace(stringToMask))
                {
                    if (stringToMask.Length < 5 || maskAll)
                    {
                        if (originalString.Contains(StringResources.GetString(2749) + stringToMask))
                            originalString = originalString.Replace(StringResources.GetString(2749) + stringToMask, StringResources.GetString(34154));
                    }
                    else
                    {
                        if (originalString.Contains(StringResources.GetString(2749) + stringToMask))
                            originalString = originalString.Replace(StringResources.GetString(2749) + stringToMask, StringResources.GetString(34154) + stringToMask.Substring(stringToMask.Length - 4));
                    }
                }
            return originalString;
        }

        public string RemoveCharacters(string completeString, string replaceThis, string replacement)
        {
            if(completeString.Contains(replaceThis))
            {
                completeString = completeString.Replace(replaceThis, replacement);
            }
            return completeString;
        }

        public string RemoveQuotes(string withQuotes)
        {
            if (withQuotes.Length > 0 && withQuotes.Substring(0, 1) == '"'.ToString())
                withQuotes = withQuotes.Remove(0, 1);

            if (withQuotes.Length > 0 && withQuotes.Substring(withQuotes.Length - 1, 1) == '"'.ToString())
                withQuotes = withQuotes.Remove(withQuotes.Length - 1, 1);

            return withQuotes;
        }

        public string HexStrip_BeanStream(string beginHex, string hexString)
        {
            if (hexString.Contains(beginHex))
            {
                int charLocation = 0;
                string stringToReturn = "";
                string intermediate = "";
                string toReplace = "";
                charLocation = hexString.IndexOf(beginHex);
                intermediate = hexString.Substring(charLocation + 1, 2);
                toReplace = Convert.ToChar(int.Parse(intermediate, System.Globalization.NumberStyles.HexNumber)).ToString();
                stringToReturn = hexString.Replace(beginHex + intermediate, toReplace);

                if (stringToReturn.Contains(beginHex))
                {
                    stringToReturn = HexStrip_BeanStream(beginHex, stringToReturn);
                    stringToReturn = stringToReturn.Trim();
                    return stringToReturn;
                }

                stringToReturn = stringToReturn.Trim();
                return stringToReturn;
            }
            else
            {
                hexString = hexString.Trim();
                return hexString;
            }
        }
    }
}
