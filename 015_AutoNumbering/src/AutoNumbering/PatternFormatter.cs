/*
 * Expands a numbering pattern by replacing each double-brace token with generated text: a local or
 * UTC timestamp, the running number padded to a width, random capital letters, or a field value
 * from the current or related record. ExpandTokens finds the tokens with one regex pass over the
 * pattern as passed in, strips the braces, reads a two-character prefix and rewrites the pattern
 * for each match. The numeric, random and field prefixes hand the rest of the token to Replace,
 * GenerateRandString and ConvertTokenWithEntity, and the last of these uses LoadTokenValue to turn
 * an attribute into text. Bad date formats and non-integer widths or lengths become
 * DynamicFields.NotAvailable in the output.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.Helpers;

namespace AutoNumbering
{
    static class PatternFormatter
    {
        /// <summary>
        /// Shared by every call; GenerateRandString locks it for each draw because Random is not
        /// safe for concurrent use.
        /// </summary>
        private static Random rnd = new Random();

        /// <summary>
        /// With no records passed, any field token in the pattern becomes the NotAvailable marker,
        /// because ConvertTokenWithEntity gets no current record.
        /// </summary>
        public static string ExpandTokens(string numberingPattern, int currentNum)
        {
            return ExpandTokens(numberingPattern, null, null, currentNum);
        }
        public static string ExpandTokens(string numberingPattern, Entity curEntity, Entity refEntity, int currentNum){
            // Matches a double-brace token whose body holds no closing brace, e.g. {{e#5}}. The
            // matches are taken once from the incoming pattern, so later rewrites do not change
            // which tokens are visited.
            Regex r = new Regex(@"{{[^}}]*}}", RegexOptions.IgnoreCase);
            MatchCollection m = r.Matches(numberingPattern);
            foreach (Match t in m)
            {
                string prefix = "";
                // Each call removes the first '{' and the last '}', so two calls turn {{e#5}} into
                // e#5.
                string tokenBody = StripTokenDelimiters(StripTokenDelimiters(t.Value));
                // Bodies shorter than two characters keep an empty prefix, so none of the literal
                // prefixes below match. The prefix is lowercased, so D# and d# act the same.
                if(tokenBody.Length > 1)
                {
                    prefix = tokenBody.Substring(0,2);
                    prefix = prefix.ToLower();
                }

                if (prefix.Contains("d#"))
                {
                    try
                    {
                        // Drops the prefix. An empty remainder skips the token and leaves it in
                        // the pattern as written.
                        tokenBody = tokenBody.Substring(2, tokenBody.Length - 2);
                        if (tokenBody.Length == 0)
                            continue;
                        // Escape sequences become the characters they stand for before the body is
                        // used as a DateTime format string: !pct! gives a percent sign, !ddt! two
                        // dots and !s! a space.
                        tokenBody = tokenBody.Replace("!pct!", "%");
                        tokenBody = tokenBody.Replace("!ddt!", "..");
                        tokenBody = tokenBody.Replace("!s!", " ");

                        string valueString = "";
                        int tokenIndex = -1;
                        // IndexOf is used instead of the match's own Index because earlier
                        // replacements have shifted positions. It finds the first remaining copy,
                        // so a token that appears twice is replaced once per match, left to right.
                        tokenIndex = numberingPattern.IndexOf(t.Value);
                        // A one-character string would be read by DateTime.ToString as a standard
                        // format specifier, so a space is appended to make it a custom one, and the
                        // trim removes it.
                        if (tokenBody.Length == 1)
                        {
                            tokenBody = tokenBody.Insert(1, " ");
                            // This branch uses the server's local time; the next one uses UTC.
                            valueString = DateTime.Now.ToString(tokenBody);
                            valueString = valueString.Trim();
                        }
                        else
                            valueString = DateTime.Now.ToString(tokenBody);
                        if(tokenIndex != -1)
                        {
                            numberingPattern = numberingPattern.Remove(tokenIndex, t.Value.Length).Insert(tokenIndex, valueString);
                        }
                    }
                    catch
                    {
                        // A format string DateTime cannot use throws FormatException, and every
                        // copy of the token then becomes the marker.
                        numberingPattern = numberingPattern.Replace(t.Value, DynamicFields.NotAvailable);
                    }
                }
                // Starts a second chain, separate from the d# check, matching a prefix that comes
                // from StringResolver. Its body is formatted against DateTime.UtcNow with the same
                // one-character handling as above.
                if (prefix.Contains(StringResolver.ResolveString(8329)))
                {
                    try
                    {
                        tokenBody = tokenBody.Substring(2, tokenBody.Length - 2);
                        if (tokenBody.Length == 0)
                            continue;
                        tokenBody = tokenBody.Replace("..", "!ddt!");
                        tokenBody = tokenBody.Replace(StringResolver.ResolveString(8334), StringResolver.ResolveString(8337));
                        tokenBody = tokenBody.Replace(StringResolver.ResolveString(8340), StringResolver.ResolveString(8343));

                        string valueString = "";
                        int tokenIndex = -1;
                        tokenIndex = numberingPattern.IndexOf(t.Value);
                        if (tokenBody.Length == 1)
                        {
                            tokenBody = tokenBody.Insert(1, " ");
                            valueString = DateTime.UtcNow.ToString(tokenBody);
                            valueString = valueString.Trim();
                        }
                        else
                            valueString = DateTime.UtcNow.ToString(tokenBody);
                        if (tokenIndex != -1)
                        {
                            numberingPattern = numberingPattern.Remove(tokenIndex, t.Value.Length).Insert(tokenIndex, valueString);
                        }
                    }
                    catch
                    {
                        numberingPattern = numberingPattern.Replace(t.Value, DynamicFields.NotAvailable);
                    }
                }
                else if (prefix.Contains("e#"))
                {
                    // The remainder is a width: with currentNum 42, {{e#5}} becomes 00042.
                    tokenBody = tokenBody.Substring(2, tokenBody.Length - 2);
                    int tokenIndex = -1;
                    tokenIndex = numberingPattern.IndexOf(t.Value);

                    if (tokenIndex != -1)
                        numberingPattern = numberingPattern.Remove(tokenIndex, t.Value.Length).Insert(tokenIndex, Replace(tokenBody, currentNum));
                }
                else if (prefix.Contains("a#"))
                {
                    // The remainder is a length: {{a#3}} becomes three random capital letters.
                    tokenBody = tokenBody.Substring(2, tokenBody.Length - 2);
                    int tokenIndex = -1;
                    tokenIndex = numberingPattern.IndexOf(t.Value);

                    if (tokenIndex != -1)
                        numberingPattern = numberingPattern.Remove(tokenIndex, t.Value.Length).Insert(tokenIndex, GenerateRandString(tokenBody));
                }
                else if (prefix.Contains("df"))
                {
                    // The remainder is an attribute logical name, looked up in the current record
                    // and then in the related one.
                    tokenBody = tokenBody.Substring(2, tokenBody.Length - 2);
                    int tokenIndex = -1;
                    tokenIndex = numberingPattern.IndexOf(t.Value);

                    if (tokenIndex != -1)
                        numberingPattern = numberingPattern.Remove(tokenIndex, t.Value.Length).Insert(tokenIndex, ConvertTokenWithEntity(tokenBody, curEntity, refEntity));
                }
            }

            return numberingPattern;
        }

        /// <summary>
        /// Pads the number with leading zeros using the D format: width 3 with 7 gives 007. A width
        /// of zero or less gives plain 7, and a wider number is not cut, so width 2 with 123 gives
        /// 123. A width that is not an integer gives the marker.
        /// </summary>
        private static string Replace(string token, int numToUse)
        {
            try
            {
                int count;

                if (!int.TryParse(token, out count))
                    return DynamicFields.NotAvailable;

                if (count > 0)
                {
                    string numberFormat = "D" + count.ToString();
                    return numToUse.ToString(numberFormat);
                }
                else
                {
                    return numToUse.ToString();
                }
            }
            catch
            {
                return numToUse.ToString();
            }
        }

        /// <summary>
        /// Looks in the current record first, then the related one. With no current record the
        /// marker is returned. If the field is missing from both, an empty string is returned.
        /// </summary>
        private static string ConvertTokenWithEntity(string tokenValue, Entity curEntity, Entity refEntity)
        {
            string token = tokenValue;

            if (curEntity == null) 
                return DynamicFields.NotAvailable;

            if (curEntity.Contains(token))
                token = token.Replace(token, LoadTokenValue(curEntity[token], token, curEntity));
            else if (refEntity != null && refEntity.Contains(token))
                token = token.Replace(token, LoadTokenValue(refEntity[token], token, refEntity));
            else
                token = "";

            return token;
        }

        /// <summary>
        /// Builds count letters from A to Z (codes 65 to 90, since Next excludes its upper bound
        /// 91). Zero or a negative count gives an empty string, and a count that is not an integer
        /// gives the marker.
        /// </summary>
        private static string GenerateRandString(string token)
        {
            string retValue = "";
            try
            {
                int count;

                if (!int.TryParse(token, out count))
                    return DynamicFields.NotAvailable;

                if (count < 0)
                    return retValue;

                for (int i = 0; i < count; i++)
                {
                    lock (rnd)
                        retValue += ((char)rnd.Next(65, 91)).ToString();
                }
                
                return retValue;
            }
            catch
            {
                return retValue;
            }
        }

        /// <summary>
        /// Removes the first '{' and the last '}' once each. The token must contain both, because a
        /// missing one gives index -1 and Remove throws.
        /// </summary>
        public static string StripTokenDelimiters(string token)
        {
            int delPos = token.IndexOf("{");
            token = token.Remove(delPos, 1);

            int delPos2 = token.LastIndexOf("}");
            token = token.Remove(delPos2, 1);

            return token;
        }

        private static string LoadTokenValue(object attribute, string attributeName, Entity entity)
        {
            string attStrValue = null;
            if (attribute != null)
            {
                // A formatted value is preferred when the record carries one for this attribute.
                // With no entry, FirstOrDefault yields a default pair whose Value is null, so the
                // raw value is converted below.
                var formattedValue = entity.FormattedValues.Where(x => x.Key == attributeName).FirstOrDefault();

                if (formattedValue.Value != null)
                {
                    attStrValue = formattedValue.Value;
                }
                if (attStrValue == null)
                {
                    // Values with a primitive type code, such as string, int, decimal, bool or
                    // DateTime, convert directly; SDK wrapper types fall through to the type
                    // checks below.
                    if (Convert.GetTypeCode(attribute) != TypeCode.Object)
                    {
                        attStrValue = Convert.ToString(attribute);
                    }
                    else
                    {
                        Type t = attribute.GetType();

                        if (t == typeof(EntityReference))
                        {
                            attStrValue = ((EntityReference)attribute).Name;
                        }
                        else if (t == typeof(Money))
                        {
                            attStrValue = Convert.ToString(((Money)attribute).Value);
                        }
                        else if (t == typeof(OptionSetValue))
                        {
                            // With no formatted value, an option set gives its numeric value
                            // rather than a label.
                            attStrValue = Convert.ToString(((OptionSetValue)attribute).Value);
                        }
                        else
                        {
                            attStrValue = attribute.ToString();
                        }
                    }
                }
            }

            return attStrValue;
        }
    }
}
