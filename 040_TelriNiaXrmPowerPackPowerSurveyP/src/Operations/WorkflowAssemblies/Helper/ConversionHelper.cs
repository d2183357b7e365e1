/*
 * Turns a text value into the typed object the Dataverse SDK expects for a given entity attribute.
 * getAttributeType builds a metadata query narrowed to one entity and one attribute and asks only
 * for AttributeType, then sends it through getMetadataChanges as a RetrieveMetadataChanges
 * request. convertToAttributeType uses that type to pick a parser: numbers and dates are parsed,
 * Money and option sets are wrapped in their SDK types, booleans accept a small set of words, and
 * String or Memo pass through unchanged. Option set text goes to getOptionSetValue, whose negative
 * result counts as no match. Every lookup or parse failure is rethrown with the field name, value
 * or type in the message.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.WorkflowAssemblies.Helper
{
    public static partial class ConversionHelper
    {
        /// <summary>
        /// Asks for the metadata type of one attribute; the entity filter keeps only the Attributes
        /// property, and the attribute filter keeps only AttributeType, which keeps the response
        /// small.
        /// </summary>
        public static AttributeTypeCode getAttributeType(string entityName, string attributeName, IOrganizationService service)
        {
            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));
            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression
            {
                AllProperties = false
            };
            entityProperties.PropertyNames.AddRange(new string[] { "Attributes" });

            MetadataFilterExpression attributeFilter = new MetadataFilterExpression(LogicalOperator.And);
            attributeFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, attributeName));
            MetadataPropertiesExpression attributeProperties = new MetadataPropertiesExpression { AllProperties = false };
            attributeProperties.PropertyNames.Add("AttributeType");

            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties,
                AttributeQuery = new AttributeQueryExpression
                {
                    Criteria = attributeFilter,
                    Properties = attributeProperties
                }
            };

            // A null client version stamp asks for the current metadata rather than changes since
            // an earlier stamp.
            RetrieveMetadataChangesResponse response = getMetadataChanges(entityQueryExpression, null, DeletedMetadataFilters.All, service);

            // Takes the first matching entity and its first matching attribute; indexing throws
            // when nothing matched, and convertToAttributeType turns that failure into its own
            // error message.
            return response.EntityMetadata[0].Attributes[0].AttributeType.Value;
        }

        /// <summary>
        /// Wraps a query in a RetrieveMetadataChangesRequest and executes it; the version stamp and
        /// deleted-metadata filter are passed through unchanged.
        /// </summary>
        public static RetrieveMetadataChangesResponse getMetadataChanges(EntityQueryExpression entityQueryExpression, string clientVersionStamp, DeletedMetadataFilters deletedMetadataFilter, IOrganizationService service)
        {
            RetrieveMetadataChangesRequest changeRequest = new RetrieveMetadataChangesRequest
            {
                Query = entityQueryExpression,
                ClientVersionStamp = clientVersionStamp,
                DeletedMetadataFilters = deletedMetadataFilter
            };

            return (RetrieveMetadataChangesResponse)service.Execute(changeRequest);
        }

        /// <summary>
        /// Returns null only if a branch assigns null, which only the String/Memo branch can do,
        /// when value itself is null.
        /// </summary>
        public static object convertToAttributeType(string entityName, string attributeName, string value, IOrganizationService service)
        {
            object returnedValue = null;
            AttributeTypeCode attributeType;

            // Any failure in the metadata lookup, such as an unknown entity or attribute name, is
            // replaced by a message naming the field.
            try
            {
                attributeType = getAttributeType(entityName, attributeName, service);
            }
            catch
            {
                throw new Exception("Failed to get attribute type information for field '" + attributeName + "'");
            }


            try
            {
                switch (attributeType)
                {
                    case AttributeTypeCode.BigInt:
                        // The numeric, date and decimal parsers use the current culture, so "12.5"
                        // becomes 12.5m only where "." is the decimal separator.
                        returnedValue = long.Parse(value);
                        break;
                    case AttributeTypeCode.Boolean:
                        // Matching ignores case, so "Yes", "Y", "TRUE" and "1" all give true; a
                        // null value throws when Equals is called and is wrapped by the outer
                        // catch.
                        if ((value.Equals("1", StringComparison.OrdinalIgnoreCase)) ||
                            (value.Equals("true", StringComparison.OrdinalIgnoreCase)) ||
                            (value.Equals("yes", StringComparison.OrdinalIgnoreCase)) ||
                            (value.Equals("y", StringComparison.OrdinalIgnoreCase)))
                        {
                            returnedValue = true;
                        }

                        if ((value.Equals("0", StringComparison.OrdinalIgnoreCase)) ||
                            (value.Equals("false", StringComparison.OrdinalIgnoreCase)) ||
                            (value.Equals("no", StringComparison.OrdinalIgnoreCase)) ||
                            (value.Equals("n", StringComparison.OrdinalIgnoreCase)))
                        {
                            returnedValue = false;
                        }

                        // Neither list matched, for example "maybe", so returnedValue is still
                        // null and the conversion fails.
                        if (returnedValue == null)
                        {
                            throw new Exception("Unable to convert text to True/False. Accepted values: 0,1,No,Yes,True,False");
                        }
                        break;

                    case AttributeTypeCode.DateTime:
                        returnedValue = DateTime.Parse(value);
                        break;
                    case AttributeTypeCode.Decimal:
                        returnedValue = decimal.Parse(value);
                        break;
                    case AttributeTypeCode.Double:
                        returnedValue = double.Parse(value);
                        break;
                    case AttributeTypeCode.Integer:
                        returnedValue = int.Parse(value);
                        break;
                    case AttributeTypeCode.Money:
                        // Money takes a decimal, so "250.75" becomes new Money(250.75m).
                        returnedValue = new Money(decimal.Parse(value));
                        break;
                    case AttributeTypeCode.Picklist:
                    case AttributeTypeCode.State:
                    case AttributeTypeCode.Status:
                        // Picklist, State and Status all resolve the text to an option number
                        // through the same lookup.
                        int newValue = getOptionSetValue(entityName, attributeName, value, service);

                        // Zero is a valid option value; only a negative result is treated as no
                        // match.
                        if (newValue >= 0)
                        {
                            returnedValue = new OptionSetValue(newValue);
                        }
                        else
                        {
                            throw new Exception("Option set field with given schema name, '" + value + "'");
                        }
                        break;
                    case AttributeTypeCode.String:
                    case AttributeTypeCode.Memo:
                        returnedValue = value;
                        break;
                    default:
                        // Types such as Lookup or Customer have no branch and always fail here.
                        throw new Exception("CONVERSION TO THIS ATTRIBUTE TYPE NOT SUPPORTED. VALUES OF THIS ATTRIBUTE TYPE CAN NOT BE UPDATED");
                }
            }
            catch (Exception e)
            {
                // Inner exceptions, including the Boolean, option set and unsupported-type ones,
                // are rewrapped here; format "g" prints the enum name, for example "Failed to
                // convert 'abc' to attribute type 'Integer'".
                throw new Exception("Failed to convert '" + value + "' to attribute type '" + attributeType.ToString("g") + "'. Error:" + e.Message);
            }

            return returnedValue;
        }
    }
}
