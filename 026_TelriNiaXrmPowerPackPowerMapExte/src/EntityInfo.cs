/*
 * Describes a record type that can be plotted on the map: which of its attributes hold address
 * parts and coordinates, its display name and primary name attribute, its email attributes,
 * whether its records can be reassigned, and its saved and user views. GetMappableEntities builds
 * the list in two passes. First it reads "entity" configuration rows filtered by license key into
 * objects holding attribute names. Then, for each object, it retrieves metadata to fill display
 * name, email fields and ownership, and asks ViewSummary for views. The list is sorted through
 * CompareTo before it is returned, and a metadata gap throws a DrariVanException that
 * ConfigExtension.Execute reports.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
	using System;
	using System.Diagnostics;
	using System.Runtime.Serialization;
	using System.Collections.Generic;

	using Microsoft.Xrm.Sdk;
	using Microsoft.Xrm.Sdk.Messages;
	using Microsoft.Xrm.Sdk.Query;
	using Microsoft.Xrm.Sdk.Metadata;

	using TelriNia.Xrm.Common;

	/// <summary>
	/// Implements IComparable so that the List.Sort call at the end of GetMappableEntities orders
	/// entries by DisplayName.
	/// </summary>
	[DataContract]
	public class EntityInfo
		: IComparable<EntityInfo>
	{
		#region Fields
		#region Private Fields

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _logicalName;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _displayName;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _line1Field;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _line2Field;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _cityField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _stateOrProvinceField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _postalCodeField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _countryField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _latitudeField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _longitudeField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _primaryAttributeField;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _bCanReassign;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<ViewSummary> _lVsSystemViews;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<ViewSummary> _lVsUserViews;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<EmailField> _lefEmailFields;
        #endregion
        #endregion

        #region Constructors
        #region Public Constructors

        /// <summary>
        /// Only the logical name is set here; every other member stays null or false until
        /// GetMappableEntities fills it.
        /// </summary>
        public EntityInfo (string strLogicalName)
		{
			LogicalName = strLogicalName;
		}

		#endregion
        #endregion

        #region Properties
        #region Public Properties

        [DataMember]
		public string LogicalName
		{
			get { return _logicalName; }
			set { _logicalName = value; }
		}
		[DataMember]
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}
		[DataMember]
		public string Line1Field
		{
			get { return _line1Field; }
			set { _line1Field = value; }
		}
		[DataMember]
		public string Line2Field
		{
			get { return _line2Field; }
			set { _line2Field = value; }
		}
		[DataMember]
		public string CityField
		{
			get { return _cityField; }
			set { _cityField = value; }
		}
		[DataMember]
		public string StateOrProvinceField
		{
			get { return _stateOrProvinceField; }
			set { _stateOrProvinceField = value; }
		}
		[DataMember]
		public string PostalCodeField
		{
			get { return _postalCodeField; }
			set { _postalCodeField = value; }
		}
		[DataMember]
		public string CountryField
		{
			get { return _countryField; }
			set { _countryField = value; }
		}
		[DataMember]
		public string LatitudeField
		{
			get { return _latitudeField; }
			set { _latitudeField = value; }
		}
		[DataMember]
		public string LongitudeField
		{
			get { return _longitudeField; }
			set { _longitudeField = value; }
		}
		[DataMember]
		public string PrimaryAttributeField
		{
			get { return _primaryAttributeField; }
			set { _primaryAttributeField = value; }
		}
		[DataMember]
		public bool CanReassign
		{
			get { return _bCanReassign; }
			set { _bCanReassign = value; }
		}
		[DataMember]
		public List<ViewSummary> SystemViews
		{
			get { return _lVsSystemViews; }
			set { _lVsSystemViews = value; }
		}
		[DataMember]
		public List<ViewSummary> UserViews
		{
			get { return _lVsUserViews; }
			set { _lVsUserViews = value; }
		}
		[DataMember]
		public List<EmailField> EmailFields
		{
			get { return _lefEmailFields; }
			set { _lefEmailFields = value; }
		}

        #endregion
        #endregion

        #region Methods
        #region Public Methods

        /// <summary>
        /// An instance whose DisplayName is null returns 1 and sorts after the other entry.
        /// Otherwise, a null other or a null other name returns -1. Names are compared with
        /// string.CompareTo, which is culture-sensitive; for example, "Account" against "Contact"
        /// gives a negative result, so Account comes first.
        /// </summary>
        public int CompareTo (EntityInfo entinfoOther)
		{
			if(DisplayName == null)
			{
				return 1;
			}

			if((entinfoOther == null) || (entinfoOther.DisplayName == null))
			{
				return -1;
			}

			return DisplayName.CompareTo(entinfoOther.DisplayName);
		}

		#endregion
		#endregion

		#region Methods
		#region Public Methods

		/// <summary>
		/// Performs one RetrieveMultiple, then one RetrieveEntityRequest and two view lookups per
		/// entry, so the number of service calls grows with the number of configured rows. Any
		/// metadata failure throws out of the method, and no list is returned.
		/// </summary>
		public static List<EntityInfo> GetMappableEntities (IOrganizationService svc)
		{
			QueryExpression qryEntities = null;
            EntityCollection ecEntities = null;
            List<EntityInfo> lEntities = null;
			EntityInfo entinfoAdding = null;

            qryEntities = new QueryExpression("entity");
            qryEntities.ColumnSet = new ColumnSet(new string[] {
						"enti_objecttypecode",
						"enti_address1field",
						"enti_address2field",
						"enti_cityfield",
						"enti_stateorprovincefield",
						"enti_postalcodefield",
						"enti_countryfield",
						"enti_latitudefield",
						"enti_longitudefield",

					}
				);
			qryEntities.Criteria = new FilterExpression(LogicalOperator.And);
			// Only configuration rows tied to the current license key are read, the same filter
			// used by the settings query in ConfigExtension.
			qryEntities.Criteria.AddCondition(new ConditionExpression("powerpac_licensecode", ConditionOperator.Equal, AddOnInfo.LicenseKey));

            ecEntities = svc.RetrieveMultiple(qryEntities);

			lEntities = new List<EntityInfo>();
			foreach(Entity entval in ecEntities.Entities)
			{
				entinfoAdding = null;
				// A row without enti_objecttypecode is skipped. Otherwise its value becomes the
				// LogicalName used in the metadata request below.
				if(entval.Contains("enti_objecttypecode"))
				{
					entinfoAdding = new EntityInfo(entval.GetAttributeValue<string>("enti_objecttypecode"));
				}else
				{
                    continue;
                }

                // Each address or coordinate attribute name is copied only when the row contains
                // it; absent ones stay null.
                if(entval.Contains("enti_address1field"))
                {
                    entinfoAdding.Line1Field = entval.GetAttributeValue<string>("enti_address1field");
                }

				if(entval.Contains("enti_address2field"))
				{
					entinfoAdding.Line2Field = entval.GetAttributeValue<string>("enti_address2field");
				}

				if(entval.Contains("enti_cityfield"))
				{
					entinfoAdding.CityField = entval.GetAttributeValue<string>("enti_cityfield");
				}

				if(entval.Contains("enti_stateorprovincefield"))
				{
					entinfoAdding.StateOrProvinceField = entval.GetAttributeValue<string>("enti_stateorprovincefield");
				}

				if(entval.Contains("enti_postalcodefield"))
				{
					entinfoAdding.PostalCodeField = entval.GetAttributeValue<string>("enti_postalcodefield");
				}

				if(entval.Contains("enti_countryfield"))
				{
					entinfoAdding.CountryField = entval.GetAttributeValue<string>("enti_countryfield");
				}

				if(entval.Contains("enti_latitudefield"))
				{
					entinfoAdding.LatitudeField = entval.GetAttributeValue<string>("enti_latitudefield");
				}

				if(entval.Contains("enti_longitudefield"))
				{
					entinfoAdding.LongitudeField = entval.GetAttributeValue<string>("enti_longitudefield");
				}

				lEntities.Add(entinfoAdding);
			}
			
			foreach(EntityInfo entinfoVal in lEntities)
			{
				RetrieveEntityRequest rerqEntity = null;
				RetrieveEntityResponse rerpEntity = null;
				
				rerqEntity = new RetrieveEntityRequest();
				rerqEntity.LogicalName = entinfoVal.LogicalName;
				// false requests the published metadata, without unpublished customizations.
				rerqEntity.RetrieveAsIfPublished = false;
				// The Attributes filter feeds the email scan below; the Entity filter supplies the
				// names and the ownership type.
				rerqEntity.EntityFilters = EntityFilters.Attributes | EntityFilters.Entity;
				rerpEntity = (RetrieveEntityResponse)svc.Execute(rerqEntity);
			
				if(rerpEntity.EntityMetadata != null)
				{
                    if((rerpEntity.EntityMetadata.DisplayName != null) && (rerpEntity.EntityMetadata.PrimaryNameAttribute != null))
					{
						// The plural collection label in the calling user's language becomes
						// DisplayName, which is the sort key.
						entinfoVal.DisplayName = rerpEntity.EntityMetadata.DisplayCollectionName.UserLocalizedLabel.Label;
						entinfoVal.PrimaryAttributeField = rerpEntity.EntityMetadata.PrimaryNameAttribute;
					}else
					{
						throw new DrariVanException("RetrieveEntityResponse.EntityMetadata.DisplayName was null :: EntityInfo.GetMappableEntities(IOrganizationService)");
					}
				}else
				{
					throw new DrariVanException("RetrieveEntityResponse.EntityMetadata was null :: EntityInfo.GetMappableEntities(IOrganizationService)");
				}
				
				entinfoVal.EmailFields = new List<EmailField>();
				foreach(AttributeMetadata amdVal in rerpEntity.EntityMetadata.Attributes)
				{
                    // Short-circuiting makes the cast safe, because it runs only after the type is
                    // confirmed as String. Attributes without a column number are skipped, since
                    // ColumnNumber.Value is read when the EmailField is built.
                    if((amdVal.AttributeType.Value == AttributeTypeCode.String) && (((StringAttributeMetadata)amdVal).Format == StringFormat.Email) && (amdVal.ColumnNumber != null))
                    {
                        bool bIsPrimary = false;
                        // The primary address has a different attribute name per record type:
                        // emailaddress1 on lead, contact, systemuser and account, and
                        // emailaddress on queue.
                        if(((entinfoVal.LogicalName == "lead") || (entinfoVal.LogicalName == "contact") || (entinfoVal.LogicalName == "systemuser") || (entinfoVal.LogicalName == "account")) && (amdVal.LogicalName == "emailaddress1"))
                        {
                            bIsPrimary = true;
                        }else if((entinfoVal.LogicalName == "queue") && (amdVal.LogicalName == "emailaddress"))
                        {
                            bIsPrimary = true;
                        }else if((entinfoVal.LogicalName == "primaryemail_entity") && (amdVal.LogicalName == "primaryemail_attribute"))
                        {
                            bIsPrimary = true;
                        }
                        // The label comes from the attribute's user-localized display name.
                        entinfoVal.EmailFields.Add(new EmailField(amdVal.ColumnNumber.Value, amdVal.DisplayName.UserLocalizedLabel.Label, bIsPrimary));
                    }
				}
				
				// Only user-owned types are marked reassignable; any other ownership type gives
				// false.
				entinfoVal.CanReassign = (rerpEntity.EntityMetadata.OwnershipType == OwnershipTypes.UserOwned);
			
				// Saved views and user views are fetched by two separate calls to
				// ViewSummary.GetViews.
				entinfoVal.SystemViews = ViewSummary.GetViews(ViewInfo.ViewType.saved, entinfoVal.LogicalName, svc);
				entinfoVal.UserViews = ViewSummary.GetViews(ViewInfo.ViewType.user, entinfoVal.LogicalName, svc);
			}

			// Sort orders the entries by DisplayName through CompareTo.
			lEntities.Sort();

			return lEntities;
		}

		#endregion
		#endregion
	}
}
