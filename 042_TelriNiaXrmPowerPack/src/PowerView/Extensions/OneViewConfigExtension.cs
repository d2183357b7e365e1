/*
 * Handles a request for one entity's one-view configuration. Execute checks the parameter string,
 * confirms the PowerView registration, then has ConfigHandler fill four private fields with the
 * config, entity metadata, state code labels and reading-pane entries. Read-only DataMember
 * properties expose those fields together with Success and ErrorMessage. Any exception is caught
 * and recorded in ErrorMessage rather than propagated, and Execute always finishes by returning
 * ToJSONString().
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.ReadingPane;
using TelriNia.Xrm.PowerPack.Registration;
using ConfigEntity = TelriNia.Xrm.PowerPack.ReadingPane.ConfigEntity;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Linq;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    [DataContract]
    public class OneViewConfigExtension : DrariVan
    {
        private EntityOneViewConfig _entityOneViewConfig;
        private List<EntityMetadata> _entityList;
        private List<string> _stateCodeLabelList;
        private List<ConfigEntity> _readingPaneList;

        /// <summary>
        /// Stays false unless every step in Execute completes; catch blocks never set it.
        /// </summary>
        private bool _success = false;
        private string _errorMessage = "";

        /// <summary>
        /// These setters are empty, so any assigned value is dropped; only Execute changes the
        /// backing fields.
        /// </summary>
        [DataMember]
        public bool Success { get { return _success; } set { } }
        [DataMember]
        public string ErrorMessage { get { return _errorMessage; } set { } }
        [DataMember]
        public EntityOneViewConfig EntityOneViewConfig { get { return _entityOneViewConfig; } set { } }
        [DataMember]
        public List<EntityMetadata> EntityList { get { return _entityList; } set { } }
        [DataMember]
        public List<string> StateCodeLabelList { get { return _stateCodeLabelList; } set { } }
        [DataMember]
        public List<ConfigEntity> ReadingPaneList { get { return _readingPaneList; } set { } }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // strParams is later passed to ConfigHandler; null, empty or whitespace input
                // stops here and ends up in ErrorMessage with Success false.
                if(string.IsNullOrWhiteSpace(strParams)) { throw new ArgumentException("An entity name must be specified in the parameters when calling the OneViewConfigExtension."); }

                var licInfo = new ConfigEntityInfo
                {
                    EntityName = "po_webresource_link",
                    NameField = "po_name",
                    ValueField = "po_link",
                    NameFieldValue = "powerview"
                };
                // Registration is checked before any data is read; a
                // NoCurrentRegistrationException is reported by its message alone.
                LicenseKeyStatus.ConfirmRegistration(licInfo, "PowerPack.License.PowerView", pvdr);

                var factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
                // A null user id makes the factory return a service running as the system user;
                // the svc argument is not used here.
                IOrganizationService service = factory.CreateOrganizationService(null);

                ConfigHandler.RetrieveOneViewConfig(strParams, service, 
                    out _entityOneViewConfig, out _entityList, out _stateCodeLabelList, out _readingPaneList);
                _success = true;
            }
            catch (NoCurrentRegistrationException nox)
            {
                _errorMessage = nox.Message;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                _errorMessage = ex.Message;
                // Appends the fault detail after a tab when present; for example, message "X" with
                // detail "Y" gives "X\tY".
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                {
                    _errorMessage += "\t" + ex.Detail.Message;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }

            return ToJSONString();
        }
    }
}
