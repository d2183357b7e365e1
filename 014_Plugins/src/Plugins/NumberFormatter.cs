/*
 * Expands a template string by replacing tokens found with a pooled regex pattern. FormatTemplate
 * strips each match's delimiters, lowercases its first two characters as a prefix and picks a
 * handler. The handlers give local or UTC date text, a counter from ParseNumberString, random
 * capital letters from ParseAllCapsString, or a record attribute through GetValueString and
 * GetPropertyValue. Each replacement rewrites only the first occurrence of the token text in the
 * working string, so repeated identical tokens are handled one per match.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Plugins
{
    static class NumberFormatter
    {
        /// <summary>
        /// A single instance is shared by all callers; Random is not thread-safe, so every use
        /// below is wrapped in a lock.
        /// </summary>
        static Random _random = new Random();

        public static string FormatTemplate(string format, Entity entity, Entity entityCRM, int increment)
        {
            string tokenPrefix;
            string dateStr;
            string rawData;
            string value = format;

            // Matches come from the original format while edits go into value, so each handler
            // finds its position again with IndexOf.
            Regex rx = new Regex(StringPool.ReadString(7212), RegexOptions.IgnoreCase);
            MatchCollection matches = rx.Matches(format);
            foreach (Match match in matches)
            {
                tokenPrefix = "";

                rawData = StripBraces(match.Value);
                // A token with fewer than two inner characters leaves tokenPrefix empty, matches no branch
                // and stays in the output unchanged.
                if (rawData.Length > 1)
                    tokenPrefix = rawData.Substring(0, 2);
                tokenPrefix = tokenPrefix.ToLower();

                // This test stands apart from the else-if chain that starts with the UTC test.
                if (tokenPrefix.Contains(StringPool.ReadString(7223)))               //DATE PARSER
                {
                    try
                    {
                        // Drops the two prefix characters; an empty remainder skips the token
                        // through continue, leaving it in the output unchanged.
                        rawData = rawData.Substring(2, rawData.Length - 2);
                        if (rawData.Length == 0) continue;

                        // Three pooled substitutions rewrite the remainder before it is used as a
                        // DateTime format string.
                        rawData = rawData.Replace(StringPool.ReadString(7228), StringPool.ReadString(7231));
                        rawData = rawData.Replace(StringPool.ReadString(7234), StringPool.ReadString(7237));
                        rawData = rawData.Replace(StringPool.ReadString(7240), StringPool.ReadString(7243));

                        var i = -1;
                        i = value.IndexOf(match.Value);

                        // A one-character format is lengthened by a pooled suffix before
                        // formatting and the result is trimmed; .NET reads a lone character as a
                        // standard date format specifier.
                        if (rawData.Length == 1)
                        {
                            rawData += StringPool.ReadString(5646);
                            dateStr = DateTime.Now.ToString(rawData);
                            dateStr = dateStr.Trim();
                        }
                        else dateStr = DateTime.Now.ToString(rawData);

                        if (i != -1)
                        {
                            value = value.Remove(i, match.Value.Length).Insert(i, dateStr);
                        }
                    }
                    catch
                    {
                        // Any formatting failure replaces every occurrence of the token, not just
                        // the first, with a pooled error marker.
                        value = value.Replace(match.Value, StringPool.ReadString(7246));   //mask error
                    }
                }

                if (tokenPrefix.Contains(StringPool.ReadString(7275)))               //DATE UTC PARSER
                {
                    try
                    {
                        // Same steps as the local branch, but with UTC time and its own
                        // substitutions.
                        rawData = rawData.Substring(2, rawData.Length - 2);
                        if (rawData.Length == 0) continue;
                        rawData = rawData.Replace(StringPool.ReadString(7237), StringPool.ReadString(7234));
                        rawData = rawData.Replace(StringPool.ReadString(7280), StringPool.ReadString(7283));
                        rawData = rawData.Replace(StringPool.ReadString(7286), StringPool.ReadString(7289));

                        var i = -1;
                        i = value.IndexOf(match.Value);

                        if (rawData.Length == 1)
                        {
                            rawData += StringPool.ReadString(5646);
                            dateStr = DateTime.UtcNow.ToString(rawData);
                            dateStr = dateStr.Trim();
                        }
                        else dateStr = DateTime.UtcNow.ToString(rawData);

                        if (i != -1)
                        {
                            value = value.Remove(i, match.Value.Length).Insert(i, dateStr);
                        }
                    }
                    catch
                    {
                        value = value.Replace(match.Value, StringPool.ReadString(7246));   //mask error
                    }
                }
                else if (tokenPrefix.Contains(StringPool.ReadString(7292)))          //INCREMENT
                {
                    // For a counter token, the remainder is the digit count passed to
                    // ParseNumberString.
                    rawData = rawData.Substring(2, rawData.Length - 2);

                    var i = -1;
                    i = value.IndexOf(match.Value);
                    if (i != -1)
                        value = value.Remove(i, match.Value.Length).Insert(i, ParseNumberString(rawData, increment));
                }
                else if (tokenPrefix.Contains(StringPool.ReadString(7297)))          //ALL CAPS
                {
                    // For a capitals token, the remainder is the letter count.
                    rawData = rawData.Substring(2, rawData.Length - 2);

                    var i = -1;
                    i = value.IndexOf(match.Value);
                    if (i != -1)
                        value = value.Remove(i, match.Value.Length).Insert(i, ParseAllCapsString(rawData));
                }
                else if (tokenPrefix.Contains(StringPool.ReadString(7302)))          //VALUE
                {
                    // For a value token, the remainder is an attribute name looked up on the
                    // incoming record first and then on the stored one.
                    rawData = rawData.Substring(2, rawData.Length - 2);

                    var i = -1;
                    i = value.IndexOf(match.Value);
                    if (i != -1)
                        value = value.Remove(i, match.Value.Length).Insert(i, GetValueString(rawData, entity, entityCRM));
                }

            }
            return value;
        }

        /// <summary>
        /// A numeric count above zero builds a format from a pooled prefix and the count; zero or a
        /// negative count gives the plain increment, and non-numeric text gives the error marker.
        /// </summary>
        static string ParseNumberString(string fieldData, int increment)
        {
            try
            {
                int numberOfDigits;
                if (!Int32.TryParse(fieldData, out numberOfDigits))
                    return StringPool.ReadString(7246);

                if (numberOfDigits > 0)
                {
                    string numberFormat = StringPool.ReadString(7228) + numberOfDigits.ToString();
                    return increment.ToString(numberFormat);
                }
                return increment.ToString();
            }
            catch
            {
                return increment.ToString();
            }
        }

        /// <summary>
        /// Next's upper bound is exclusive, so 65 to 90 yields 'A' to 'Z'; for example "3" gives
        /// three random capitals, zero or less gives "", and non-numeric text gives the error
        /// marker.
        /// </summary>
        static string ParseAllCapsString(string fieldData)
        {
            try
            {
                int numberOfDigits;
                if (!Int32.TryParse(fieldData, out numberOfDigits))
                    return StringPool.ReadString(7246);

                if (numberOfDigits <= 0) return "";
                string res = "";
                for (int j = 0; j < numberOfDigits; j++)
                {
                    lock (_random)
                        res = res + (((char)(_random.Next(65, 91)))).ToString();
                }
                return res;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Removes the first opening delimiter and the last closing one; if either is absent,
        /// IndexOf returns -1 and Remove throws.
        /// </summary>
        public static string StripBraces(string match)
        {
            int fromOpenBracket = match.IndexOf(StringPool.ReadString(7328));
            match = match.Remove(fromOpenBracket, 1);//remove only one char

            int fromcloseBracket = match.LastIndexOf(StringPool.ReadString(5649));
            match = match.Remove(fromcloseBracket, 1);//remove CLOSE one char
            return match;
        }

        /// <summary>
        /// The incoming record is checked first and the stored record second. If the attribute is
        /// on neither, the result is empty.
        /// </summary>
        static string GetValueString(string property, Entity entity, Entity entityCRM)
        {
            // A null record returns a pooled string at once, before any lookup.
            string value = property;
            if (entity == null)
                return StringPool.ReadString(7307);

            // Replacing the whole name with the attribute text just yields that text; a null
            // result counts as removal in Replace, so the outcome is empty.
            if (entity.Contains(value))
                value = value.Replace(value, GetPropertyValue(entity[value], value, entity));
            else if (entityCRM != null && entityCRM.Contains(value))
                value = value.Replace(value, GetPropertyValue(entityCRM[value], value, entityCRM));
            else value = "";

            return value;
        }

        /// <summary>
        /// Prefers the record's formatted value, so an option set with a label returns the label; a
        /// null attribute value returns null.
        /// </summary>
        static string GetPropertyValue(object attributeValue, string attrName, Entity entity)
        {
            string result;
            if (attributeValue != null)
            {
                FormattedValueCollection attrNameValueCollection = entity.FormattedValues;
                // FirstOrDefault on key-value pairs returns a default pair whose Value is null
                // when no name matches, which the next check catches.
                var valuePair = attrNameValueCollection.Where(k => k.Key == attrName).FirstOrDefault();

                if (valuePair.Value != null)
                    result = valuePair.Value.ToString();
                else
                {
                    //Catch Entity Data Types
                    //type could be:
                    //[0] string
                    //[1] lookup
                    //[2] multiple option set
                    //[3] picklist
                    //[4] money
                    //[5] int, other non-entity, or non-string object
                    if (Type.GetTypeCode(attributeValue.GetType()) != TypeCode.Object)
                        result = Convert.ToString(attributeValue);
                    else
                    {
                        // Only object-typed values reach here: a lookup gives its Name, money its
                        // amount, an option set its integer, and anything else its ToString.
                        Type valueType = attributeValue.GetType();
                        if (valueType == typeof(EntityReference))
                            result = ((EntityReference)(attributeValue)).Name;
                        else if (valueType == typeof(Money))
                            result = Convert.ToString(((Money)(attributeValue)).Value);
                        else if (valueType == typeof(OptionSetValue))
                            result = Convert.ToString(((OptionSetValue)(attributeValue)).Value);
                        else
                            result = attributeValue.ToString();
                    }
                }
            }
            else
                result = null;

            return result;
        }
    }
}
