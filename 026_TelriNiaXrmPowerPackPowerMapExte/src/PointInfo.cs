/*
 * Builds a serializable map point from a CRM Entity record: its id, entity name, optional latitude
 * and longitude, display values for chosen columns and chosen e-mail fields. The constructor does
 * all the extraction, and the values are read back through data-member properties, while the
 * nested AdditionalValue and EmailAddress classes hold the per-column and per-e-mail entries.
 * DistanceToCenter is assigned after construction and drives both ToString and CompareTo, so a
 * list of points sorts by distance from a centre. Coordinate presence is tracked separately from
 * the coordinate values, because a missing coordinate and zero are both stored as 0.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    [DataContractAttribute]
    public class PointInfo : IComparable<PointInfo>
    {
        #region Private fields
        /// <summary>
        /// Stays Guid.Empty only until the constructor copies the entity id.
        /// </summary>
        protected Guid m_id = Guid.Empty;
        protected string m_strName = null;
        protected string m_strEntityName = null;

        protected double m_dLatitude = 0;
        protected double m_dLongitude = 0;

        protected bool m_bHasLatitude = false;
        protected bool m_bHasLongitude = false;

        /// <summary>
        /// True only once both coordinate setters have run, whatever their order; the constructor
        /// has no other way to set it.
        /// </summary>
        protected bool m_bHasCoordinates = false;


        /// <summary>
        /// Minus one marks "no distance", which ToString reports as no part of the route in the
        /// search radius and which sorts ahead of any real distance.
        /// </summary>
        protected double m_dDistanceToCenter = -1;

        protected List<AdditionalValue> m_lstAdditionalValues = new List<AdditionalValue>();
        protected List<EmailAddress> m_lstEmailAddresses = new List<EmailAddress>();
        #endregion

        public PointInfo(Entity ent, List<ColumnInfo> lstColumns
            , string strLatitudeField, string strLongitudeField
            , List<EmailFieldInfo> lstEmailFields)
        {
            Id = ent.Id;
            EntityName = ent.LogicalName;

            // The setter only runs when the attribute is present, so a record without latitude
            // keeps m_bHasLatitude false rather than claiming a coordinate of 0.
            if (ent.Contains(strLatitudeField))
            {
                Latitude = ent.GetAttributeValue<double>(strLatitudeField);
            }

            if (ent.Contains(strLongitudeField))
            {
                Longitude = ent.GetAttributeValue<double>(strLongitudeField);
            }


            // Each listed column that the entity contains becomes one AdditionalValue, except a
            // primary attribute read without a formatted value, which sets Name instead.
            foreach (ColumnInfo cInfo in lstColumns)
            {
                if (ent.Contains(cInfo.LogicalName))
                {
                    string strValue = null;
                    string strLookupEntityName = null;
                    Guid idLookup = Guid.Empty;

                    // If reading or converting one column throws, that column is left out and the
                    // loop moves on to the next column.
                    try
                    {
                        // Formatted values take precedence. For these, strLookupEntityName stays null
                        // and idLookup stays Guid.Empty, so the entry carries no lookup data.
                        if (ent.FormattedValues.ContainsKey(cInfo.LogicalName))
                        {
                            strValue = ent.FormattedValues[cInfo.LogicalName];
                        }
                        else
                        {
                            strValue = CrmFieldInfo.GetCrmValueAsString(ent[cInfo.LogicalName], out strLookupEntityName, out idLookup);

                            // A primary attribute with a formatted value takes the branch above
                            // and lands in AdditionalValues, leaving Name null.
                            if (cInfo.IsPrimaryAttribute)
                            {
                                Name = strValue;
                                // The continue skips the Add below, so the primary attribute is
                                // not listed twice.
                                continue;
                            }
                        }


                        m_lstAdditionalValues.Add(new AdditionalValue(cInfo.LogicalName, cInfo.DisplayName, strValue
                            , strLookupEntityName, idLookup
                            , cInfo.StringFormatType));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Each e-mail field present on the entity adds one EmailAddress, carrying the field's
            // primary flag; a field whose read throws is skipped.
            foreach (EmailFieldInfo emailFieldInfo in lstEmailFields)
            {
                if (ent.Contains(emailFieldInfo.LogicalName))
                {
                    string strEmail = null;

                    try
                    {
                        strEmail = ent.GetAttributeValue<string>(emailFieldInfo.LogicalName);

                        m_lstEmailAddresses.Add(new EmailAddress(emailFieldInfo.DisplayName, strEmail
                            , emailFieldInfo.IsPrimary));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        #region Encapsulated fields

        [DataMemberAttribute]
        public Guid Id
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
            }
        }

        [DataMemberAttribute]
        public string Name
        {
            get
            {
                return m_strName;
            }
            set
            {
                m_strName = value;
            }
        }

        [DataMemberAttribute]
        public string EntityName
        {
            get
            {
                return m_strEntityName;
            }
            set
            {
                m_strEntityName = value;
            }
        }

        /// <summary>
        /// Part of the data contract, so setting it during deserialization also updates the
        /// presence flags.
        /// </summary>
        [DataMemberAttribute]
        public double Latitude
        {
            get
            {
                return m_dLatitude;
            }
            set
            {
                m_dLatitude = value;
                m_bHasLatitude = true;
                // Trace: setting latitude first gives HasCoordinates false, since longitude is not
                // yet set; setting longitude then makes it true. The reverse order ends the same
                // way.
                m_bHasCoordinates = m_bHasLongitude;
            }
        }

        [DataMemberAttribute]
        public double Longitude
        {
            get
            {
                return m_dLongitude;
            }
            set
            {
                m_dLongitude = value;
                m_bHasLongitude = true;
                // Mirrors the latitude setter, so HasCoordinates is true only after both setters
                // have run.
                m_bHasCoordinates = m_bHasLatitude;
            }
        }

        /// <summary>
        /// True if this point has got both, a latitude and a longitude.
        /// </summary>
        public bool HasCoordinates
        {
            get
            {
                return m_bHasCoordinates;
            }
        }

        /// <summary>
        /// Not a data member, so it is not part of the serialized contract; callers set it after
        /// construction.
        /// </summary>
        public double DistanceToCenter
        {
            get
            {
                return m_dDistanceToCenter;
            }
            set
            {
                m_dDistanceToCenter = value;
            }
        }

        [DataMemberAttribute]
        public List<AdditionalValue> AdditionalValues
        {
            get
            {
                return m_lstAdditionalValues;
            }
            set
            {
            }
        }

        [DataMemberAttribute]
        public List<EmailAddress> EmailAddresses
        {
            get
            {
                return m_lstEmailAddresses;
            }
            set
            {
            }
        }
        #endregion

        #region Public overridden methods

        public override string ToString()
        {
            string strDistance = "No part of route in search radius";
            // Any negative distance, including the default minus one, gives the fixed "No part of
            // route" text.
            if (DistanceToCenter >= 0)
            {
                // The "#.00" format always shows two decimals but drops a leading zero: 3.5 gives
                // "3.50" and 0 gives ".00".
                strDistance = "Distance to center: " + DistanceToCenter.ToString("#.00");
            }
            return "Point: " + strDistance;
        }

        #endregion

        #region Implementation of IComparable<PointInfo>

        /// <summary>
        /// Orders ascending by DistanceToCenter, so points 5, -1 and 2 sort as -1, 2 and 5.
        /// </summary>
        public int CompareTo(PointInfo ptOther)
        {
            if (ptOther == null)
            {
                // A null other point is treated as greater, so this point sorts before it.
                return -1;
            }

            // Uses double.CompareTo, which also gives a consistent order when a distance is NaN.
            return DistanceToCenter.CompareTo(ptOther.DistanceToCenter);
        }

        #endregion

        #region Additional classes
        /// <summary>
        /// One extra column value as shown on the map. LookupEntityName holds the lookup's entity name
        /// returned by the CRM value conversion, and LookupId is Guid.Empty unless that conversion
        /// supplies one.
        /// </summary>
        [DataContractAttribute]
        public class AdditionalValue
        {
            protected string m_strLogicalName = null;
            protected string m_strDisplayName = null;
            protected string m_strDisplayValue = null;

            protected string m_strLookupEntityName = null;
            protected Guid m_idLookup = Guid.Empty;

            protected string m_strStringFormatType = null;

            public AdditionalValue(string strLogicalName, string strDisplayName, string strDisplayValue
                , string strLookupEntityName, Guid idLookup
                , string strStringFormatType)
            {
                m_strLogicalName = strLogicalName;
                m_strDisplayName = strDisplayName;
                m_strDisplayValue = strDisplayValue;

                m_strLookupEntityName = strLookupEntityName;
                m_idLookup = idLookup;

                m_strStringFormatType = strStringFormatType;
            }

            /// <summary>
            /// Only the constructor can set this; assigning has no effect.
            /// </summary>
            [DataMemberAttribute]
            public string LogicalName
            {
                get
                {
                    return m_strLogicalName;
                }
                set
                {
                }
            }

            /// <summary>
            /// Only the constructor can set this; assigning has no effect.
            /// </summary>
            [DataMemberAttribute]
            public string DisplayName
            {
                get
                {
                    return m_strDisplayName;
                }
                set
                {
                }
            }

            /// <summary>
            /// Holds either the entity's formatted value or the converted CRM value, depending on
            /// which branch the PointInfo constructor took.
            /// </summary>
            [DataMemberAttribute]
            public string DisplayValue
            {
                get
                {
                    return m_strDisplayValue;
                }
                set
                {
                }
            }

            /// <summary>
            /// Unlike the three properties above, the lookup and format properties have working
            /// setters.
            /// </summary>
            [DataMemberAttribute]
            public string LookupEntityName
            {
                get
                {
                    return m_strLookupEntityName;
                }
                set
                {
                    m_strLookupEntityName = value;
                }
            }

            [DataMemberAttribute]
            public Guid LookupId
            {
                get
                {
                    return m_idLookup;
                }
                set
                {
                    m_idLookup = value;
                }
            }

            [DataMemberAttribute]
            public string StringFormatType
            {
                get
                {
                    return m_strStringFormatType;
                }
                set
                {
                    m_strStringFormatType = value;
                }
            }
        }

        /// <summary>
        /// One e-mail field's value and label, with a flag taken from the field definition marking
        /// it as primary.
        /// </summary>
        [DataContractAttribute]
        public class EmailAddress
        {
            protected string m_strDisplayName = null;
            protected string m_strDisplayValue = null;
            protected bool m_bIsPrimary = false;

            public EmailAddress(string strDisplayName, string strDisplayValue, bool bIsPrimary)
            {
                m_strDisplayName = strDisplayName;
                // May be null if the e-mail attribute is present but holds no string.
                m_strDisplayValue = strDisplayValue;
                m_bIsPrimary = bIsPrimary;
            }

            /// <summary>
            /// Only the constructor can set this; assigning has no effect.
            /// </summary>
            [DataMemberAttribute]
            public string DisplayName
            {
                get
                {
                    return m_strDisplayName;
                }
                set
                {
                }
            }

            /// <summary>
            /// Only the constructor can set this; assigning has no effect.
            /// </summary>
            [DataMemberAttribute]
            public string DisplayValue
            {
                get
                {
                    return m_strDisplayValue;
                }
                set
                {
                }
            }

            /// <summary>
            /// The only EmailAddress property whose setter stores a value.
            /// </summary>
            [DataMemberAttribute]
            public bool IsPrimary
            {
                get
                {
                    return m_bIsPrimary;
                }
                set
                {
                    m_bIsPrimary = value;
                }
            }
        }
        #endregion
    }
}
