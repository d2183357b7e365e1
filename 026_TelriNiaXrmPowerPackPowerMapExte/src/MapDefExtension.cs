/*
 * Checks that the add-on is registered, then loads every map definition through the organization
 * service and returns this object's ToJSONString result. The outcome travels in three data
 * members: Success, ErrorMessage and MapDefinitions. The string parameter is ignored.
 */
using Microsoft.Xrm.Sdk;

using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.Common;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;


namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions {
    [DataContract()]
    public class MapDefExtension : DrariVan {
        #region Protected Data Members
        protected bool m_bSuccess = false;
        #endregion

        #region Constructor
        public MapDefExtension() { }
        #endregion

        #region DrariVan Overrides

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc) {
            try {
                // The registration check runs before any data is read, so if it throws,
                // MapDefinitions stays unset and Success stays false.
                LicenseKeyStatus.ConfirmRegistration(AddOnInfo.LicenseConfigEntityInfo, AddOnInfo.FeatureCode, pvdr);

                // params not currently used
                MapDefinitions = MapDefinition.GetMapDefinitions(svc);
                // Success is set only after both calls above have returned without throwing.
                Success = true;
            } catch (DrariVanException poex) {
                // Messages from DrariVanException are passed through unchanged, while other
                // exceptions get their full type name prepended.
                ErrorMessage = poex.Message;
            } catch (Exception ex) {
                ErrorMessage = "Exception of type " + ex.GetType().FullName + " occurred.  Exception Message: " + ex.Message;
            }
            // Runs after success and after either caught failure, so the caller receives the same
            // JSON shape in every case.
            return ToJSONString();
        }

        #endregion

        #region Public Properties

        [DataMember()]
        public bool Success {
            get { return m_bSuccess; }
            set { m_bSuccess = value; }
        }

        [DataMember()]
        public string ErrorMessage {
            get;
            set;
        }

        [DataMember()]
        public List<MapDefinition> MapDefinitions {
            get;
            set;
        }
        #endregion

    }                                                      //  MapDefExtension class
}                                                          //  TelriNia.Xrm.PowerPack.PowerMap.Extensions namespace
