/*
 * Confirms the add-on's registration, reads the settings rows stored for the current license key
 * in powerpac_licensecodeconfig, loads the mappable record types through
 * EntityInfo.GetMappableEntities, and returns the object as the string produced by the base
 * class's ToJSONString. The settings supply the map's initial center, zoom, plot radius and Bing
 * key. Numeric settings replace the protected defaults only when they parse. Every [DataMember]
 * property reads and writes these same fields, so whatever is set when Execute returns is what the
 * caller receives. Exceptions raised inside the try block are caught into ErrorMessage, and
 * Success then stays false.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
	using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

	using Microsoft.Xrm.Sdk;
	using Microsoft.Xrm.Sdk.Query;

	using TelriNia.Xrm.Common;
	using TelriNia.Xrm.PowerPack.Registration;

    [DataContract]
	public class ConfigExtension
		: DrariVan
	{
		#region Fields
		#region Protected Fields
		/// <summary>
		/// Set to true only as the last statement of the try block in Execute, so it stays false if
		/// any earlier step throws.
		/// </summary>
		protected bool m_bSuccess = false;
		/// <summary>
		/// These defaults survive when no settings row supplies a parseable value; for example, a
		/// DefaultZoom row holding "abc" leaves the zoom at 4.
		/// </summary>
		protected double m_dInitialLatitude = 39.0;
		protected double m_dInitialLongitude = -97.0;
		protected int m_nInitialZoom = 4;
		protected double m_dMaxPlotRadius = 500.0;
		#endregion
		#region Private Fields
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _strErrorMessage = null;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _strBingKey = null;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private List<EntityInfo> _lstEntities = null;
		#endregion
		#endregion

		#region Constructors - Default
		#region Public Constructors - Default
		public ConfigExtension ()
		{
		}
		#endregion
		#endregion

		#region Methods - Abstracts
		#region Public Methods - Abstracts
		/// <summary>
		/// The registration check runs first, so when it throws, no query is made. Values set
		/// before a later failure, such as a BingKey read before the entity load throws, are still
		/// serialized alongside Success false and the error text.
		/// </summary>
		public override string Execute (string strParams, IServiceProvider pvdr, IOrganizationService svc)
		{
			try
			{
                LicenseKeyStatus.ConfirmRegistration(AddOnInfo.LicenseConfigEntityInfo, AddOnInfo.FeatureCode, pvdr);
                GetValuesFromConfigTable(svc);
                Entities = EntityInfo.GetMappableEntities(svc);
                Success = true;
			}catch(DrariVanException poxex)
			{
				// The message is passed on unchanged, such as the null-metadata messages thrown by
				// GetMappableEntities.
				ErrorMessage = poxex.Message;
			}catch(Exception ex)
			{
				// Any other exception has its full type name and a location prefix added before
				// its message.
				ErrorMessage = "Error in PowerMap ConfigExtension.Execute(string, IServiceProvider, IOrganizationService) Exception of type '"+ex.GetType().FullName+"' occurred :: "+ex.Message;
			}
			return ToJSONString();
		}

        #endregion
        #endregion

        #region Methods - Protected
        /// <summary>
        /// Rows are matched only by license key and come back in no set order. Names not listed in
        /// the switch are ignored. If a name repeats, the row processed last wins, because each
        /// case overwrites its field.
        /// </summary>
        protected void GetValuesFromConfigTable(IOrganizationService svc)
        {
            QueryExpression qryConfig = null;
            EntityCollection ecConfig = null;

            qryConfig = new QueryExpression("powerpac_licensecodeconfig");
            qryConfig.ColumnSet = new ColumnSet(new string[] { "powerpac_name", "powerpac_value" });
            qryConfig.Criteria = new FilterExpression(LogicalOperator.And);
            qryConfig.Criteria.AddCondition(
                new ConditionExpression("powerpac_licensecode", ConditionOperator.Equal, AddOnInfo.LicenseKey)
            );

            ecConfig = svc.RetrieveMultiple(qryConfig);

            foreach (Entity entCrnt in ecConfig.Entities)
            {
                string strName = entCrnt.GetAttributeValue<string>("powerpac_name");
                // A missing value becomes null. TryParse then fails and the default is kept, while
                // the Bing Key case stores the null.
                string strValue = entCrnt.Contains("powerpac_value") ? entCrnt.GetAttributeValue<string>("powerpac_value") : null;

                switch (strName)
                {
                    case "Bing Key":
                        BingKey = strValue;
                        break;
                    case "MaxPlotRadius":
                        // Only a value that parses replaces the default.
                        if (double.TryParse(strValue, out double dMaxPlotRadius)) m_dMaxPlotRadius = dMaxPlotRadius;
                        break;
                    case "DefaultLatitude":
                        // double.TryParse here uses the current culture, so whether a value like
                        // "39.5" parses depends on the server's decimal separator.
                        if (double.TryParse(strValue, out double dInitialLatitude)) m_dInitialLatitude = dInitialLatitude;
                        break;
                    case "DefaultLongitude":
                        if (double.TryParse(strValue, out double dInitialLongitude)) m_dInitialLongitude = dInitialLongitude;
                        break;
                    case "DefaultZoom":
                        if (int.TryParse(strValue, out int nInitialZoom)) m_nInitialZoom = nInitialZoom;
                        break;
                }

            }
        }
    
        #endregion
        #region Properties - Data Members
        [DataMember]
		public bool Success
		{
			get { return m_bSuccess; }
			set { m_bSuccess = value; }
		}
		[DataMember]
		public string ErrorMessage
		{
			get { return _strErrorMessage; }
			set { _strErrorMessage = value; }
		}
		[DataMember]
		public string BingKey
		{
			get { return _strBingKey; }
			set { _strBingKey = value; }
		}
		[DataMember]
		public double InitialLatitude
		{
			get { return m_dInitialLatitude; }
			set { m_dInitialLatitude = value; }
		}
		[DataMember]
		public double InitialLongitude
		{
			get { return m_dInitialLongitude; }
			set { m_dInitialLongitude = value; }
		}
		[DataMember]
		public int InitialZoom
		{
			get { return m_nInitialZoom; }
			set { m_nInitialZoom = value; }
		}
		[DataMember]
		public double MaxPlotRadius
		{
			get { return m_dMaxPlotRadius; }
			set { m_dMaxPlotRadius = value; }
		}
		[DataMember]
		public List<EntityInfo> Entities
		{
			get { return _lstEntities; }
			set { _lstEntities = value; }
		}
        #endregion

	}
}
