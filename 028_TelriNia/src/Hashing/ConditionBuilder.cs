/*
 * Builds the pieces of an Xrm SDK query from a ConfigEntity: the column list to retrieve, LIKE
 * patterns, and filter conditions. BuildConditions changes the caller's QueryExpression directly.
 * It adds an OR filter that matches the search text against each configured field. It also adds an
 * AND filter parsed from the SearchRules text. For each rule, ParseOperator turns the operator
 * text into a ConditionOperator, and MapActivityField renames "objectid" and "ownerid" to the
 * lookup column of the configured entity.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config.AttributeMetadata;

namespace Hashing
{
    /// <summary>
    /// The class has no fields and keeps no state between calls, so its methods can be called in
    /// any order and on any instance.
    /// </summary>
    internal class ConditionBuilder
    {
        #region 'Local' Methods

        /// <summary>
        /// Builds the LIKE pattern. With charBased, every character is followed by a wildcard and a
        /// leading wildcard is added: "ab" gives "%a%b%", and "" gives "%". Otherwise only a trailing
        /// wildcard is appended: "ab" gives "ab%". A null val throws in the char branch.
        /// </summary>
        public string PadText(string val, bool charBased)
        {
            string pattern = string.Empty;

            if (charBased)
            {
                pattern = "%";

                // ToCharArray splits by UTF-16 unit, so a character outside the basic plane has
                // '%' placed between its two surrogate halves.
                char[] charArray = val.ToCharArray();
                foreach (char c in charArray)
                {
                    pattern += c.ToString() + "%";
                }

                return pattern;
            }
            else
            {
                // Concatenation treats a null val as empty, so this branch returns "%" for null
                // instead of throwing.
                return val + "%";
            }
        }

        /// <summary>
        /// Lists the columns to retrieve. "createdon" always comes first, then the optional
        /// mapped fields that are set, then every entry of Fields and Attributes. Duplicates are
        /// not removed.
        /// </summary>
        public string[] GetAttributeNames(ConfigEntity newConfig)
        {
            List<string> configured = new List<string>();
            configured.Add("createdon");

            // A present field object whose LogicalName is null still adds a null entry to the
            // array.
            if (newConfig.MapName != null)
                configured.Add(newConfig.MapName.LogicalName);
            if (newConfig.MapDetail != null)
                configured.Add(newConfig.MapDetail.LogicalName);

            if (newConfig.Subject != null)
                configured.Add(newConfig.Subject.LogicalName);
            if (newConfig.Regarding != null)
                configured.Add(newConfig.Regarding.LogicalName);
            if (newConfig.Description != null)
                configured.Add(newConfig.Description.LogicalName);
            if (newConfig.PopRelated != null)
                configured.Add(newConfig.PopRelated.LogicalName);

            // Fields and Attributes may be null, as BuildConditions allows; a null list adds
            // nothing.
            if (newConfig.Fields != null)
                foreach (AttributeMetadata metadata in newConfig.Fields)
                    configured.Add(metadata.LogicalName);

            if (newConfig.Attributes != null)
                foreach (AttributeMetadata metadata in newConfig.Attributes)
                    configured.Add(metadata.LogicalName);

            return configured.ToArray();
        }

        /// <summary>
        /// Adds up to two new child filters to commQE.Criteria on each call: an OR filter when
        /// Fields is not null and an AND filter when SearchRules is not empty. Calling it twice on
        /// the same query adds the filters twice.
        /// </summary>
        public List<ConditionExpression> BuildConditions(ConfigEntity newConfig, string source, ref QueryExpression commQE)
        {
            List<ConditionExpression> mappedConditions = new List<ConditionExpression>();

            //1) Go through the specified fields

            if (newConfig.Fields != null)
            {
                // A record passes this filter if any listed field is Like source. An empty but
                // non-null Fields list still adds this filter, with no conditions in it.
                FilterExpression criteria = commQE.Criteria.AddFilter(LogicalOperator.Or);
                foreach (AttributeMetadata metadata in newConfig.Fields)
                {
                    // source goes in unchanged, so any wildcards, such as those PadText adds, must
                    // already be in it.
                    criteria.Conditions.Add(new ConditionExpression
                    {
                        AttributeName = metadata.LogicalName,
                        Operator = ConditionOperator.Like,
                        Values = { source }
                    });
                }
            }

            //2) Go through any conditions entered in here
            if (!string.IsNullOrEmpty(newConfig.SearchRules))
            {
                // Every parsed rule must hold. The filter is created before any line is parsed, so
                // it is added even when no line yields a condition.
                FilterExpression criteria = commQE.Criteria.AddFilter(LogicalOperator.And);

                // ';' has no special meaning in a regex, so this splits on the literal ";;".
                // "a;;b;;" gives "a", "b" and a trailing empty piece that the check below skips.
                string[] rules = Regex.Split(newConfig.SearchRules, ";;"); ;

                foreach (string line in rules)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        //find operators
                        int nOperatorIndex = line.IndexOf("operator:");
                        // Each marker is found at its first occurrence. A line that lacks any one
                        // of the three markers adds no condition.
                        int nFieldIndex = line.IndexOf("field:");
                        int nTypeIndex = line.IndexOf("type:");

                        //keep the search conditions in their own filter expression
                        ////so that it doesnt have anything to do with the phone number matching, and 
                        //filter expression needs to "and" these conditions


                        if (nTypeIndex >= 0 && nFieldIndex >= 0 && nOperatorIndex >= 0)
                        {
                            //get the search parts
                            string sfield = line.Substring(11, nOperatorIndex - 11);
                            // The field name is read from offset 11 up to "operator:", and the
                            // first 11 characters are never examined. The characters <, > and '
                            // are then removed and spaces are trimmed, so no part can contain
                            // them. Example: "aaaaaaaaaaa<statecode> operator: <Eq> field: <0>
                            // type: int" gives field "statecode", operator "Eq" and value "0".
                            sfield = sfield.Replace("<", "").Replace(">", "").Replace("'", "").Trim();

                            // The markers must come in the order operator:, field:, type:, with
                            // "operator:" at offset 11 or later. Otherwise a computed length is
                            // negative and Substring throws ArgumentOutOfRangeException.
                            string soperator = line.Substring(nOperatorIndex + 9, nFieldIndex - 9 - nOperatorIndex);
                            soperator = soperator.Replace("<", "").Replace(">", "").Replace("'", "").Trim();

                            // The text after "field:" is the compared value, and nothing after
                            // "type:" is read.
                            string svalue = line.Substring(nFieldIndex + 6, nTypeIndex - nFieldIndex - 6);
                            svalue = svalue.Replace("<", "").Replace(">", "").Replace("'", "").Trim();

                            // Only the exact, case-sensitive field names "objectid" and "ownerid"
                            // have their name mapped through MapActivityField; every other field
                            // keeps its parsed name.
                            if (sfield.Equals("objectid"))
                            {
                                // MapActivityField keeps the name for an entity it does not list.
                                sfield = MapActivityField(newConfig.EntityName, sfield, "");
                            }
                            else if (sfield.Equals("ownerid"))
                            {
                                // "" is passed as objectIdField so that MapActivityField skips its
                                // objectid branch and reaches the owner branch.
                                sfield = MapActivityField(newConfig.EntityName, "", sfield);
                            }


                            // The value is added as one string whatever the operator, including
                            // Between, In and Null. Operator text that ParseOperator does not know
                            // becomes Equal.
                            criteria.Conditions.Add(new ConditionExpression
                            {
                                AttributeName = sfield,
                                Operator = ParseOperator(soperator),
                                Values = { svalue }
                            });
                        }
                    }
                }
            }

            return mappedConditions;
        }

        /// <summary>
        /// Matches op exactly and case-sensitively against the names below. Null, mistyped or
        /// unlisted names fall through to Equal, so a misspelled rule operator becomes an equality
        /// test without any error.
        /// </summary>
        public ConditionOperator ParseOperator(string op)
        {
            switch (op)
            {
                case "Eq":
                    return ConditionOperator.Equal;
                case "Ne":
                    return ConditionOperator.NotEqual;
                case "Gt":
                    return ConditionOperator.GreaterThan;
                case "Lt":
                    return ConditionOperator.LessThan;
                case "Ge":
                    return ConditionOperator.GreaterEqual;
                case "Le":
                    return ConditionOperator.LessEqual;
                case "Null":
                    return ConditionOperator.Null;
                case "NotNull":
                    return ConditionOperator.NotNull;

                case "Between":
                    return ConditionOperator.Between;
                case "Contains":
                    return ConditionOperator.Contains;
                case "DoesNotContain":
                    return ConditionOperator.DoesNotContain;
                case "EqualBusinessId":
                    return ConditionOperator.EqualBusinessId;
                case "EqualUserId":
                    return ConditionOperator.EqualUserId;
                case "EqualUserTeams":
                    return ConditionOperator.EqualUserTeams;
                case "In":
                    return ConditionOperator.In;
                case "InFiscalPeriod":
                    return ConditionOperator.InFiscalPeriod;
                case "InFiscalPeriodAndYear":
                    return ConditionOperator.InFiscalPeriodAndYear;
                case "InFiscalYear":
                    return ConditionOperator.InFiscalYear;
                case "InOrAfterFiscalPeriodAndYear":
                    return ConditionOperator.InOrAfterFiscalPeriodAndYear;
                case "InOrBeforeFiscalPeriodAndYear":
                    return ConditionOperator.InOrBeforeFiscalPeriodAndYear;
                case "LastFiscalPeriod":
                    return ConditionOperator.LastFiscalPeriod;
                case "LastFiscalYear":
                    return ConditionOperator.LastFiscalYear;
                case "LastMonth":
                    return ConditionOperator.LastMonth;
                // The rule text here is "LastSevenDays", while the forward counterpart is spelled
                // "Next7Days". Each operator accepts only its own spelling.
                case "LastSevenDays":
                    return ConditionOperator.Last7Days;
                case "LastWeek":
                    return ConditionOperator.LastWeek;
                case "LastXDays":
                    return ConditionOperator.LastXDays;
                case "LastXFiscalPeriods":
                    return ConditionOperator.LastXFiscalPeriods;
                case "LastXFiscalYears":
                    return ConditionOperator.LastXFiscalYears;
                case "LastXHours":
                    return ConditionOperator.LastXHours;
                case "LastXMonths":
                    return ConditionOperator.LastXMonths;
                case "LastXWeeks":
                    return ConditionOperator.LastXWeeks;
                case "LastXYears":
                    return ConditionOperator.LastXYears;
                case "LastYear":
                    return ConditionOperator.LastYear;
                case "Next7Days":
                    return ConditionOperator.Next7Days;
                case "NextFiscalPeriod":
                    return ConditionOperator.NextFiscalPeriod;
                case "NextFiscalYear":
                    return ConditionOperator.NextFiscalYear;
                case "NextMonth":
                    return ConditionOperator.NextMonth;
                case "NextWeek":
                    return ConditionOperator.NextWeek;
                case "NextXDays":
                    return ConditionOperator.NextXDays;
                case "NextXFiscalPeriods":
                    return ConditionOperator.NextXFiscalPeriods;
                case "NextXFiscalYears":
                    return ConditionOperator.NextXFiscalYears;
                case "NextXHours":
                    return ConditionOperator.NextXHours;
                case "NextXMonths":
                    return ConditionOperator.NextXMonths;
                case "NextXWeeks":
                    return ConditionOperator.NextXWeeks;
                case "NextXYears":
                    return ConditionOperator.NextXYears;
                case "NextYear":
                    return ConditionOperator.NextYear;
                case "NotBetween":
                    return ConditionOperator.NotBetween;
                case "NotEqualBusinessId":
                    return ConditionOperator.NotEqualBusinessId;
                case "NotEqualUserId":
                    return ConditionOperator.NotEqualUserId;
                case "NotIn":
                    return ConditionOperator.NotIn;
                case "OlderThanXMonths":
                    return ConditionOperator.OlderThanXMonths;
                case "On":
                    return ConditionOperator.On;
                case "OnOrAfter":
                    return ConditionOperator.OnOrAfter;
                case "OnOrBefore":
                    return ConditionOperator.OnOrBefore;
                case "ThisFiscalPeriod":
                    return ConditionOperator.ThisFiscalPeriod;
                case "ThisFiscalYear":
                    return ConditionOperator.ThisFiscalYear;
                case "ThisMonth":
                    return ConditionOperator.ThisMonth;
                case "ThisWeek":
                    return ConditionOperator.ThisWeek;
                case "ThisYear":
                    return ConditionOperator.ThisYear;
                case "Today":
                    return ConditionOperator.Today;
                case "Tomorrow":
                    return ConditionOperator.Tomorrow;
                case "Yesterday":
                    return ConditionOperator.Yesterday;
            }

            // default to equal
            return ConditionOperator.Equal;
        }

        /// <summary>
        /// Maps a rule's attribute name to a lookup column name for the given activity entity. For
        /// "phonecall", "objectid" becomes "_regardingobjectid_value" and "ownerid" becomes
        /// "_ownerid_value". For "activitypointer" or an unlisted entity the name is returned as
        /// given. Any other input gives "".
        /// </summary>
        public string MapActivityField(string entityname, string objectIdField, string ownerIdField)
        {
            // Stays "" when neither the objectid branch nor the owner branch applies.
            String xrefValue = "";
            // objectIdField is tested first and must not be null, since Equals is called on it.
            // When it is "objectid", ownerIdField is never read.
            if (objectIdField.Equals("objectid"))
            {
                // The entity name is matched case-sensitively, and a null name falls to the
                // default case.
                switch (entityname)
                {
                    case "activitypointer":
                        xrefValue = objectIdField;
                        break;
                    // phonecall, letter, appointment, fax and email all map to the same regarding
                    // lookup column.
                    case "phonecall":
                        xrefValue = "_regardingobjectid_value";
                        break;
                    case "letter":
                        xrefValue = "_regardingobjectid_value";
                        break;
                    case "appointment":
                        xrefValue = "_regardingobjectid_value";
                        break;
                    case "fax":
                        xrefValue = "_regardingobjectid_value";
                        break;
                    case "email":
                        xrefValue = "_regardingobjectid_value";
                        break;
                    default:
                        xrefValue = objectIdField;
                        break;
                };
            }
            else if (ownerIdField.Equals("ownerid") || ownerIdField.Equals("_ownerid_value"))
            {
                // Both "ownerid" and "_ownerid_value" enter this branch. For activitypointer or an
                // unlisted entity the given spelling is returned as is, so "_ownerid_value" stays
                // "_ownerid_value" and "ownerid" stays "ownerid".
                switch (entityname)
                {
                    case "activitypointer":
                        xrefValue = ownerIdField;
                        break;
                    case "phonecall":
                        xrefValue = "_ownerid_value";
                        break;
                    case "email":
                        xrefValue = "_ownerid_value";
                        break;
                    case "fax":
                        xrefValue = "_ownerid_value";
                        break;
                    case "letter":
                        xrefValue = "_ownerid_value";
                        break;
                    case "appointment":
                        xrefValue = "_ownerid_value";
                        break;
                    default:
                        xrefValue = ownerIdField;
                        break;
                };
            }
            return xrefValue;
        }

        #endregion
    }
}
