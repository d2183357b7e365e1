/*
 * Turns a single CRM attribute value into display text, and holds display metadata for an
 * attribute. GetCrmValueAsString picks a conversion by the value's exact runtime type and reports
 * a lookup's target and id through out parameters. CrmAttributeInfo is a read-only holder for
 * three strings fixed at construction.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    public static class CrmFieldInfo
    {
        /// <summary>
        /// The out parameters are reset first, so every result that is not a lookup leaves them as
        /// null and Guid.Empty. A null objValue fails at GetType with a NullReferenceException. Any
        /// type not matched below ends in a thrown Exception that names the type.
        /// </summary>
        public static string GetCrmValueAsString(object objValue, out string strLookupType, out Guid idLookup)
        {
            strLookupType = null;
            idLookup = Guid.Empty;

            Type objType = objValue.GetType();

            if (objType.Equals(System.Type.GetType("System.String")))
            {
                return (string)objValue;
            }
            else if (objType.FullName.Equals("Microsoft.Xrm.Sdk.EntityReference"))
            {
                // Types are compared by exact full name, so subclasses fall through to the
                // exception. The returned text is the reference's Name, which can be null even
                // when the id is set.
                strLookupType = ((EntityReference)objValue).LogicalName;
                idLookup = ((EntityReference)objValue).Id;
                return ((EntityReference)objValue).Name;
            }
            else if (objType.FullName.Equals("Microsoft.Xrm.Sdk.AliasedValue"))
            {
                AliasedValue alVal = (AliasedValue)objValue;
                // Recursion unwraps the value from a linked query and passes the same out
                // parameters down, so an aliased lookup still reports its type and id.
                return GetCrmValueAsString(alVal.Value, out strLookupType, out idLookup);
            }
            else if (objType.FullName.Equals("System.Int32"))
            {
                // Numeric and boolean text uses the current culture; for example, a double 1.5 can
                // come out as "1,5" under a culture that uses a decimal comma.
                return ((int)objValue).ToString();
            }
            else if (objType.FullName.Equals("System.Double"))
            {
                return ((double)objValue).ToString();
            }
            else if (objType.FullName.Equals("System.Decimal"))
            {
                return ((decimal)objValue).ToString();
            }
            else if(objType.FullName.Equals("System.Boolean"))
            {
                return ((bool)objValue).ToString();
            }
            else if(objType.FullName.Equals("Microsoft.Xrm.Sdk.Money"))
            {
                return ((Microsoft.Xrm.Sdk.Money)objValue).Value.ToString();
            }
            else if(objType.FullName.Equals("System.DateTime"))
            {
                DateTime dtTemp = (DateTime)objValue;
                // ToLocalTime leaves a Local value unchanged and treats Utc and Unspecified kinds
                // as UTC before shifting. The "g" format then gives the culture's short date plus
                // short time, which drops seconds.
                dtTemp = dtTemp.ToLocalTime();
                return dtTemp.ToString("g");
            }
            else if(objType.FullName.Equals("Microsoft.Xrm.Sdk.OptionSetValue"))
            {
                OptionSetValue osVal = (OptionSetValue)objValue;
                // Returns the option's integer value, not its label.
                return osVal.Value.ToString();
            }

            string strMsg = "***** Type info is " + objType.FullName + " *****";
            throw new Exception(strMsg);
        }
    }

    public class CrmAttributeInfo
    {
        protected string m_strLookupEntityName;
        protected string m_strStringFormatType;
        protected string m_strDisplayName = null;

        public CrmAttributeInfo(string strDisplayName, string strLookupEntityName, string strStringFormatType)
        {
            m_strDisplayName = strDisplayName;
            m_strLookupEntityName = strLookupEntityName;
            m_strStringFormatType = strStringFormatType;
        }

        public string DisplayName
        {
            get
            {
                return m_strDisplayName;
            }
        }

        public string LookupEntityName
        {
            get
            {
                return m_strLookupEntityName;
            }
        }

        public string StringFormatType
        {
            get
            {
                return m_strStringFormatType;
            }
        }
    }
}
