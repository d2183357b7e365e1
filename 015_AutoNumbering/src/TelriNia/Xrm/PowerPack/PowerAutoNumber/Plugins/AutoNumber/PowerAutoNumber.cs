#region Using Directives

using AutoNumbering;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;
using System;
using System.ServiceModel;
using System.Xml;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber.Util;
using TelriNia.Xrm.PowerPack.Registration;

#endregion Using Directives

namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber
{
    public class PowerAutoNumber : IPlugin
    {

        readonly XmlDocument _secureXmlNode;

        /// <summary>
        /// Initializes a new instance of the <see cref="PowerAutoNumber"/> class.
        /// 
        /// Constructor.  Reads the "secure configuration" XML string passed in.
        /// </summary>
        public PowerAutoNumber(string unsecureConfig, string secureConfig)
        {
            // The secure configuration is parsed once per instance; because instances are cached
            // and shared between threads, the parsed document is only ever read afterwards.
            if (secureConfig != "" && secureConfig != null)
            {
                _secureXmlNode = new XmlDocument();
                _secureXmlNode.LoadXml(secureConfig);
            }
        }

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">Provides services for the Plug-in.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Without secure configuration the plug-in does nothing, so a step registered without
            // it passes every record through unchanged.
            if (_secureXmlNode == null ||
                _secureXmlNode.DocumentElement == null ||
                _secureXmlNode.DocumentElement.ChildNodes == null)
                return;

            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (tracer == null)
                throw new InvalidPluginExecutionException("ITracingService could not be queried from serviceProvider. Please ensure this service is available before executing any further code.");

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null runs the service as the system user rather than the calling user.
            var crmService = factory.CreateOrganizationService(null);

            Entity entity;
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                entity = (Entity)context.InputParameters["Target"];
            }
            else
            {
                const string message = "The plugin is a plugin for the Create and Update event on all Entities.  This event is either not Create or Update, or not operating on an Entity.";
                throw new Exception(message);
            }

            #region Licensing
            
            var license = QueryHelper.GetLicenseKeyStatus(context, crmService);

            #endregion Licensing

            // These three values are declared outside the loop and reset for each element, so an
            // element that omits prefix, suffix or autoNumberLength uses the default value.
            var prefix = "";
            var length = 0;
            string suffix = "";

            try
            {
                // The root element must carry both entity_name and primary_key; primary_key
                // becomes part of the operation id sent to the numbering service.
                if (!_secureXmlNode.DocumentElement.HasAttribute("entity_name") || !_secureXmlNode.DocumentElement.HasAttribute("primary_key"))
                    return;

                var entityName = _secureXmlNode.DocumentElement.Attributes["entity_name"].Value;
                // One step may be registered for many entities; only the configured logical name
                // is numbered.
                if (entity.LogicalName != entityName)
                    return;

                var operationId = QueryHelper.CreateOperationId(context.OrganizationId, context.OrganizationName, _secureXmlNode.DocumentElement.Attributes["primary_key"].Value);

                var useRest = false;
                var client = QueryHelper.CreateAutoNumberClient(crmService, out useRest);

                foreach (var element in _secureXmlNode.DocumentElement.ChildNodes)
                    {
                        // Child nodes that are not elements, such as comments or text nodes, are
                        // skipped.
                        var xmlElement = element as XmlElement;
                        if (xmlElement == null)
                            continue;

                        prefix = "";
                        length = 0;
                        suffix = "";

                        // Elements without a name or a target column are ignored rather than
                        // rejected.
                        if (xmlElement.Attributes["autoNumberName"] == null)
                            continue;
                        if (xmlElement.Attributes["autoNumberColumn"] == null)
                            continue;

                        if (!IsPluginApplicable(xmlElement))
                            continue;
                        
                        var autoNumberId = xmlElement.Attributes["autoNumberName"].Value;
                        var autoNumberColumn = xmlElement.Attributes["autoNumberColumn"].Value;

                        if (xmlElement.Attributes["prefix"] != null)
                            prefix = xmlElement.Attributes["prefix"].Value;
                        if (xmlElement.Attributes["suffix"] != null)
                            suffix = xmlElement.Attributes["suffix"].Value;

                        if (xmlElement.Attributes["autoNumberLength"] != null)
                        {
                            // A non-numeric length falls back to 0.
                            if (!int.TryParse(xmlElement.Attributes["autoNumberLength"].Value, out length))
                                length = 0;
                        }

                        // The fallback value is cut to the configured length when one is set;
                        // with length 5, "PENDING" becomes "PENDI".
                        if (length > 0 && suffix.Length > length)
                            suffix = suffix.Substring(0, length);

                        /******************************************************************/
                        /*
                         * This section deals with the Update Mode
                         */

                        if (context.MessageName == "Update")
                        {
                            // The pre-image must be registered under the name "Image"; without it
                            // an update cannot tell whether the field still holds the fallback
                            // value.
                            if (!context.PreEntityImages.Contains("Image") || context.PreEntityImages["Image"] == null)
                                continue; //Moving on to the next auto number because the Image Attribute is needed to evaluate whether to regenerate the number and does not exist for the entity saved.

                            var preImage = context.PreEntityImages["Image"];

                            // The suffix doubles as the fallback marker, so an element without a
                            // non-blank suffix never regenerates on update.
                            if (xmlElement.Attributes["suffix"] == null)
                                continue; //Moving on to the next auto number because we need a specific suffix attribute

                            if (xmlElement.Attributes["suffix"].Value == "")
                                continue; //Moving on to the next auto number because we need a specific suffix attribute that is not blank

                            if (!entity.Contains(autoNumberColumn) && !preImage.Contains(autoNumberColumn))
                                continue; //Moving on to the next auto number because the column is neither in the update statement nor in the image

                            // On update a number is regenerated only while the field, in the
                            // incoming change or in the pre-image, still holds the fallback value
                            // written after an earlier failed call.
                            if (entity.GetAttributeValue<string>(autoNumberColumn) != suffix && preImage.GetAttributeValue<string>(autoNumberColumn) != suffix)
                                continue; //Moving on to the next auto number because the suffix is not being changed.
                        }


                        /*
                         * End Update Mode
                         */
                        /******************************************************************/
                        else
                        {
                            // Elements flagged configuredForCreateMessageAttributes are skipped on
                            // create.
                            if (CreateModeViaPluginStep(xmlElement))
                                continue; //Moving on to the next auto number because the autogenerate number assumes an complete overwrite of the data field!
                            
                            // A value the user already supplied on create is kept; only a missing
                            // or whitespace value is filled.
                            if (entity.Contains(autoNumberColumn))
                            {
                                var auto = entity.GetAttributeValue<string>(autoNumberColumn);
                                if (!string.IsNullOrWhiteSpace(auto))
                                    continue; //Moving on to the next auto number because the column is already filled in and we will not overwrite it.
                            }
                        }

                        //Main key part

                        try
                        {
                            var nextNumber = 0;

                            // The registration check runs only when the client is not using REST;
                            // if it fails, the field gets the fallback value instead of a number.
                            if (!useRest && !CustomServiceHelper.CustomRegistrationCheck(serviceProvider))
                            {
                                entity[autoNumberColumn] = suffix;
                                continue;
                            }

                            // Each call consumes a number on the service, so a later failure in
                            // formatting or saving leaves a gap in the sequence.
                            var returnValue = client.RetrieveNext(operationId, autoNumberId);
                            if (!returnValue.Success)
                            {
                                entity[autoNumberColumn] = suffix;
                                continue;
                            }
                            nextNumber = returnValue.Data;
                            
                            var number = "";

                            if (context.MessageName == "Update")
                            {
                                var preImage = context.PreEntityImages["Image"];
                                number = PatternFormatter.ExpandTokens(prefix, entity, preImage, nextNumber);
                            }
                            else
                            {
                                number = PatternFormatter.ExpandTokens(prefix, entity, null, nextNumber);
                            }

                            // A null result from the formatter ends the whole run, so elements
                            // after this one are not processed.
                            if (number == null) return;
                            // The formatted number is cut to the configured length when one is set.
                            if (length > 0 && number.Length > length)
                                number = number.Substring(0, length);

                            entity[autoNumberColumn] = number;
                        }
                        catch
                        {
                            entity[autoNumberColumn] = suffix;
                            continue;
                        }
                    }

            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns false when ignoreAttributesOnMessages is true, which makes the loop skip the
        /// element on both create and update.
        /// </summary>
        private bool IsPluginApplicable(XmlElement xmlElement)
        {
            var shouldExecutePlugin = true;

            // Convert.ToBoolean accepts only "True" or "False" in any case; any other text throws.
            var ignoreAttributes = xmlElement.HasAttribute("ignoreAttributesOnMessages") &&
                                     xmlElement.Attributes["ignoreAttributesOnMessages"].Value != null &&
                                     Convert.ToBoolean(xmlElement.Attributes["ignoreAttributesOnMessages"].Value);

            if (ignoreAttributes)
            {
                shouldExecutePlugin = false;
            }

            return shouldExecutePlugin;
        }

        private bool CreateModeViaPluginStep(XmlElement xmlElement)
        {
            var regnerateNumber = false;

            var configuredForCreateMessageAttributes = xmlElement.HasAttribute("configuredForCreateMessageAttributes") &&
                                                       xmlElement.Attributes["configuredForCreateMessageAttributes"].Value != null &&
                                                       Convert.ToBoolean(xmlElement.Attributes["configuredForCreateMessageAttributes"].Value);

            if (configuredForCreateMessageAttributes)
            {
                regnerateNumber = true;
            }
            return regnerateNumber;
        }
    }
}

#pragma warning restore 1591
