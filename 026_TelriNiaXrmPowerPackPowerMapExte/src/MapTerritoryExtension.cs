/*
 * Returns the calling user's map territories as a serializable result. Execute confirms
 * registration, collects the territories through MapTerritory.GetMapTerritories, and returns this
 * object through ToJSONString.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    [DataContract]
    public class MapTerritoryExtension : DrariVan
    {
        #region protected data members
        protected bool m_bSuccess = false;
        #endregion

        #region public constructors
        public MapTerritoryExtension() : base() { }
        #endregion

        #region public methods
        /// <summary>
        /// Success becomes true only if registration and loading both finish. Otherwise
        /// ErrorMessage carries the DrariVanException message, or for other exceptions the type
        /// name plus message. strParams is not read, and no sort is applied, so MapTerritories
        /// keeps the order that GetMapTerritories produced.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                LicenseKeyStatus.ConfirmRegistration(AddOnInfo.LicenseConfigEntityInfo, AddOnInfo.FeatureCode, pvdr);

                MapTerritories = TelriNia.Xrm.PowerPack.PowerMap.Extensions.MapTerritory.GetMapTerritories(svc);
                Success = true;
            }
            catch (DrariVanException e)
            {
                ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                ErrorMessage = "Exception Type: " + e.GetType().FullName + " Message: " + e.Message;
            }

            return this.ToJSONString();
        }
        #endregion

        #region public properties
        [DataMember]
        public bool Success
        {
            get { return this.m_bSuccess; }
            set { this.m_bSuccess = value; }
        }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public System.Collections.Generic.List<MapTerritory> MapTerritories { get; set; }
        #endregion
    }
}
