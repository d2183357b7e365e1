using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;

using TelriNia.Xrm.Common;
using TelriNia.Xrm.EventFramework;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    /// <summary>
    /// The information about the attributes of a particular CRM entity
    /// </summary>
    public class CrmEntityInfo
    {
        // the primary name attribute for the entity
        protected string m_strPrimaryAttributeName = null;
        // the individual attribute info for the entity indexed by the logical attribute name
        protected Dictionary<string, CrmAttributeInfo> m_dctEntityAttDisplayNames = null;
        // the email address fields from this entity in column number order
        protected List<EmailFieldInfo> m_lstEmailFields = null;

        /// <summary>
        /// Built only by GetEntityInfo, so every instance reaches callers through the static cache
        /// and is shared by all threads that ask for the same entity.
        /// </summary>
        protected CrmEntityInfo(string strPrimaryAttributeName, Dictionary<string, CrmAttributeInfo> dctEntityAttDisplayNames, 
            List<EmailFieldInfo> lstEmailFields)
        { 
            // save the properties
            m_strPrimaryAttributeName = strPrimaryAttributeName;
            // The dictionary is stored by reference and handed out by AttributeInfo, so a caller
            // that changes it changes the cached copy for every later request.
            m_dctEntityAttDisplayNames = dctEntityAttDisplayNames;
            // Already sorted by GetEntityInfo before construction; this class never reorders it.
            m_lstEmailFields = lstEmailFields;
        }        

        // the retrived entities
        private static Dictionary<string, CrmEntityInfo> m_dctEntities = new Dictionary<string, CrmEntityInfo>();

        /// <summary>
        /// Gets the primary attribute name.
        /// </summary>
        /// <value>The name of the primary attribute.</value>
        public string PrimaryAttributeName
        {
            // Whatever the metadata reports as the primary name attribute, stored without any
            // check.
            get { return m_strPrimaryAttributeName; }
        }

        /// <summary>
        /// Gets the attribute display names.
        /// </summary>
        /// <value>The attribute display names.</value>
        public Dictionary<string, CrmAttributeInfo> AttributeInfo
        {
            // Keyed by logical name and holds only attributes with a non-empty user-localized
            // display name, so a missing key can mean the attribute exists but has no label.
            get { return m_dctEntityAttDisplayNames; }
        }

        /// <summary>
        /// Gets the email fields.
        /// </summary>
        /// <value>The email fields.</value>
        public List<EmailFieldInfo> EmailFields
        {
            // The cached list itself, not a copy; sorting or adding to it affects every later
            // caller for this entity.
            get { return m_lstEmailFields; }
        }

        /// <summary>
        /// Gets the entity information.
        /// </summary>
        /// <param name="strEntityName">Name of the STR entity.</param>
        /// <param name="svcMeta">The SVC meta.</param>
        /// <returns>The entity information</returns>
        private static CrmEntityInfo GetEntityInfo(string strEntityName, IOrganizationService svcMeta)
        {
            // reqeust the entity meadata
            RetrieveEntityRequest rerEnt = new RetrieveEntityRequest();
            // Reads only the published metadata, so attributes that have been added but not yet
            // published are not seen.
            rerEnt.RetrieveAsIfPublished = false;
            // The entity name doubles as the cache key in GetCachedEntity and is matched
            // case-sensitively against "lead", "contact", "account" and "incident" below.
            rerEnt.LogicalName = strEntityName;
            // Only attribute metadata is requested; relationships and privileges are not loaded.
            rerEnt.EntityFilters = EntityFilters.Attributes;

            // get the entety meta data
            RetrieveEntityResponse resEnt = (RetrieveEntityResponse)svcMeta.Execute(rerEnt);

            // make a quick reference
            AttributeMetadata[] amdAttrs = resEnt.EntityMetadata.Attributes;

            // get the metadata about the attributes
            Dictionary<string, CrmAttributeInfo> dctAttrInfo = new Dictionary<string, CrmAttributeInfo>();

            // add email fields
            List<EmailFieldInfo> lstEmailFields = new List<EmailFieldInfo>();

            // process each attribute
            foreach (var amd in amdAttrs)
            {
                // trim any attribute that is missing a distplay name
                if (amd.DisplayName.UserLocalizedLabel == null ||
                    amd.DisplayName.UserLocalizedLabel.Label == null ||
                    amd.DisplayName.UserLocalizedLabel.Label.Length == 0)
                { continue; }

                // get the local values
                string strLogicalName = amd.LogicalName;
                // The label in the calling user's language; the cache is keyed by entity name
                // only, so the first caller's language is kept for everyone afterwards.
                string strDisplayName = amd.DisplayName.UserLocalizedLabel.Label;

                // get the lookup entity logical name
                string strLookUpTarget = null;
                // Lookup attributes keep a target entity only when there is exactly one; a
                // polymorphic lookup such as one with two targets, or one with none, is stored
                // with a null target.
                if (amd.AttributeType.Value == AttributeTypeCode.Lookup)
                {
                    // get them list and make sure it contains at least one item
                    string[] arrLookUp = ((LookupAttributeMetadata)amd).Targets;
                    // A Targets array of length zero or two or more leaves strLookUpTarget null.
                    if (arrLookUp.Length == 1) { strLookUpTarget = arrLookUp[0]; }                    
                }

                // check to see if this attribute is a string type
                string strStringFormat = null;
                // Only string attributes can be tagged as e-mail or URL; every other type is
                // stored with a null format.
                if (amd.AttributeType.Value == AttributeTypeCode.String)
                {                    
                    // cast it to the proper type
                    StringAttributeMetadata samd = amd as StringAttributeMetadata;

                    // flag the system defined email address fields of the lead, contact and account entities

                    bool blnIsCdsEmailSpecialCaseField = false;

                    // On lead, contact and account, emailaddress1 is marked as a special-case
                    // field even when another e-mail field comes first by column number.
                    if ((strEntityName == "lead" || strEntityName == "contact" || strEntityName == "account") &&
                        strLogicalName == "emailaddress1")
                    {
                        // This flag only takes effect if the attribute's format is Email; a
                        // plain-text emailaddress1 is not added to the e-mail list.
                        blnIsCdsEmailSpecialCaseField = true;
                    }       
                    else if ((strEntityName == "lead" || strEntityName == "contact") &&
                        strLogicalName == "emailaddress2")
                    {
                        // emailaddress2 counts only for lead and contact; on account it is an
                        // ordinary e-mail field.
                        blnIsCdsEmailSpecialCaseField = true;
                    }

                    // Formats other than Email and Url fall through and leave strStringFormat
                    // null.
                    switch (samd.Format)
                    {
                        // this is the email address field case
                        case StringFormat.Email:
                            {
                                // Also marks incident.emailaddress as a special-case field.
                                bool blnIsEmailSpecialCaseField = (blnIsCdsEmailSpecialCaseField || (strEntityName == "incident" && strLogicalName == "emailaddress"));

                                // save the email address field
                                lstEmailFields.Add(new EmailFieldInfo(strLogicalName, amd.ColumnNumber, strDisplayName, blnIsEmailSpecialCaseField));

                                // save the resulut
                                strStringFormat = DataTypeConstants.Email;

                                // we are done
                                break;
                            }

                        // this is the url field case
                        case StringFormat.Url:
                            {
                                // save the res
                                strStringFormat = DataTypeConstants.Url;

                                // we are done
                                break;
                            }
                    }
                }

                // save the attribute retrived
                dctAttrInfo.Add(strLogicalName, new CrmAttributeInfo(strDisplayName, strLookUpTarget, strStringFormat));
            }

            // sort the list of email address field
            lstEmailFields.Sort();

            // build the new enity info
            CrmEntityInfo einInfo = new CrmEntityInfo(resEnt.EntityMetadata.PrimaryNameAttribute, dctAttrInfo, lstEmailFields);

            // return the result
            return einInfo;
        }

        /// <summary>
        /// Gets the entity information.
        /// </summary>
        /// <param name="strEntityName">Name of the STR entity.</param>
        /// <param name="svcMeta">The SVC meta.</param>
        /// <returns>The cached entity information.</returns>
        private static CrmEntityInfo GetCachedEntity(String strEntityName, IOrganizationService svcMeta)
        {
            // the result
            CrmEntityInfo einInfo = null;

            // try/catch here to handle any of a number of possible lock contentions and threading issues that might arise
            try
            {
                // get a lock on the cache
                lock (m_dctEntities)
                {
                    // check to see if the requested entity is already cached
                    if (m_dctEntities.ContainsKey(strEntityName))
                    {
                        // get the result
                        einInfo = m_dctEntities[strEntityName];
                    }
                    else
                    {
                        // get the new entity
                        einInfo = GetEntityInfo(strEntityName, svcMeta);

                        // add the entity to the cache
                        m_dctEntities.Add(strEntityName, einInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // build the exception message
                string strMsg = ex.GetType().FullName + ": " + ex.Message;

                // throw a new exception
                throw new DrariVanException(strMsg);
            }

            // return the result
            return einInfo;
        }

        /// <summary>
        /// Gets the primary name attribute for a given entity.
        /// </summary>
        /// <param name="strEntityName">Name of the string entity.</param>
        /// <param name="svcMeta">The SVC meta.</param>
        /// <returns>The name of the primary name attribute for <paramref name="strEntityName" /> it exists; 
        /// otherwie <see langword="null" />.</returns>
        public static string GetPrimaryAttribute(string strEntityName, IOrganizationService svcMeta)
        {
            // get the entity information
            CrmEntityInfo einInfo = GetCachedEntity(strEntityName, svcMeta);

            // return the result
            return (einInfo != null ? einInfo.PrimaryAttributeName : null);
        }

        /// <summary>
        /// Gets the display attribute for a given entity.
        /// </summary>
        /// <param name="strEntityName">Name of the string entity.</param>
        /// <param name="strAttributeName">Name of the string attribute.</param>
        /// <param name="svcMeta">The SVC meta.</param>
        /// <returns>The attribute information for <paramref name="strAttributeName" /> if it exists; otherwie entity <paramref name="strAttributeName" />.</returns>
        public static CrmAttributeInfo GetAttributeInfo(string strEntityName, string strAttributeName, IOrganizationService svcMeta)
        {
            // get the entity information
            CrmEntityInfo einInfo = GetCachedEntity(strEntityName, svcMeta);

            // the result
            CrmAttributeInfo atiInfo = null;

            // check to see if the attribute is found in the entity's cache
            if (einInfo != null && einInfo.AttributeInfo.ContainsKey(strAttributeName))
            {
                // get the result
                atiInfo = einInfo.AttributeInfo[strAttributeName];

                // check to see if the attribute's display info is available
                if (atiInfo != null) { return atiInfo; }
            }

            // we did not find a display name, so just return the attribute name
            return new CrmAttributeInfo(strAttributeName, null, null);
        }

        /// <summary>
        /// Gets the email address fields.
        /// </summary>
        /// <param name="strEntityName">Name of the entity.</param>
        /// <param name="svcMeta">The SVC meta.</param>
        /// <returns>A list of the email address fields for the given entity in order of columns numbers;  
        /// an empty list if no email address fields are available.</returns>
        public static List<EmailFieldInfo> GetEmailAddressFields(String strEntityName, IOrganizationService svcMeta)
        {
            // get the entity information
            CrmEntityInfo einInfo = GetCachedEntity(strEntityName, svcMeta);

            // return the result
            return einInfo.EmailFields;
        }
    }
}
