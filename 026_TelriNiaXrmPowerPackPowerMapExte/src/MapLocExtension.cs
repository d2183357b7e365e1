/*
 * Returns the map locations as a serializable result. Execute confirms registration, then loads
 * the locations through MapLocation and sorts them. It returns this object through ToJSONString,
 * and Success, ErrorMessage and MapLocations are its data members.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    [DataContract]
    public class MapLocExtension : DrariVan
    {
        #region protected data members
        protected bool m_bSuccess = false;
        #endregion

        #region public constructors
        public MapLocExtension() : base() { }
        #endregion

        #region public methods
        /// <summary>
        /// No exception escapes. A DrariVanException contributes only its message, and any other
        /// exception contributes its type name plus its message. Success is set only after the
        /// sort, so any failure leaves it false. strParams is not read.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                LicenseKeyStatus.ConfirmRegistration(AddOnInfo.LicenseConfigEntityInfo, AddOnInfo.FeatureCode, pvdr);
                MapLocations = MapLocation.GetMapLocations(svc);
                MapLocations.Sort();                
                Success = true;
            }
            catch(DrariVanException e)
            {
                ErrorMessage = e.Message;
            }
            catch(Exception e)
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
        public System.Collections.Generic.List<MapLocation> MapLocations { get; set; }
        #endregion
    }
}
