/*
 * Fills auto number fields on a record being created or updated, driven by XML rules supplied as
 * the secure configuration. The constructor parses that XML once. Each Execute reads the root's
 * entity and token attributes and matches the Target's logical name. It then walks the child
 * elements, one per field, and decides whether each field should get a number. For those that
 * should, it asks a remote numbering service for the next number, formats it through a template
 * and writes the result into the Target. When no number can be obtained, the field gets its
 * default value instead.
 */
using System;
using System.ServiceModel;
using System.Xml;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Properties;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins;
using Plugins;
//Project PowerAutoNumber
//Project Files: PowerAutoNumber.cs
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins
{
    public class PowerAutoNumber: IPlugin
    {
        /// <summary>
        /// Parsed rules, which stay null when no secure configuration was given, so Execute does
        /// nothing. The root carries entity and token attributes, and each child element describes
        /// one field.
        /// </summary>
        private XmlDocument RuleDoc;

        public PowerAutoNumber(string unsecureConfig, string secureConfig)
        {
            // An empty or missing configuration leaves RuleDoc null, while malformed XML makes
            // LoadXml throw here in the constructor.
            if ((secureConfig != null) && (secureConfig != ""))
            {
                RuleDoc = new XmlDocument();
                RuleDoc.LoadXml(secureConfig);
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            // Check if secure config was successfully loaded
            if ((RuleDoc == null) || (RuleDoc.DocumentElement == null) || (RuleDoc.DocumentElement.ChildNodes == null))
                return;

            // Obtain the execution context service from the service provider.
            ITracingService                tracingService  = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            if (tracingService == null)
                throw new InvalidPluginExecutionException(Resources.MissingTracingService);

            IPluginExecutionContext        context         = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory    factory         = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService           service         = factory.CreateOrganizationService(context.UserId);

            Entity entity;
            // This check sits outside the try block below, so unlike later failures this exception
            // reaches the platform. A Target that is not an Entity, such as an EntityReference,
            // fails here.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                entity = (Entity)context.InputParameters["Target"];
            }
            else
            {
                throw new Exception("There is no [Target] in the actual InputParameters");
            }

            // Retrieve necessary settings from config
            string  filter  = "";
            // filter, length and defaultValue are reset for each field, so a field without these
            // attributes uses the default value.
            int     length  = 0;
            string  defaultValue = "";

            // Any exception inside this block is swallowed by the empty catch at the end,
            // including a condition or skipmodify value that is not a boolean. The Target keeps
            // whatever fields were already set when the exception occurred.
            try
            {
                if (!RuleDoc.DocumentElement.HasAttribute("entity") || !RuleDoc.DocumentElement.HasAttribute("token"))
                    return;

                // Validate that this plugin is in correct entity
                string actual_entity = RuleDoc.DocumentElement.Attributes["entity"].Value;
                if (entity.LogicalName != actual_entity)
                    return;

                // Get Operation Id
                OperationId Id = new OperationId();
                Id.Code         = CRMID.FRM_ID;
                Id.OrgId        = context.OrganizationId.ToString();
                Id.OrgName      = context.OrganizationName;
                Id.Token        = RuleDoc.DocumentElement.Attributes["token"].Value;

                // Init Service Client
                AutoNumberClient AutoNumber = GetClient();

                // Iterate through all autonumber fields
                foreach (XmlElement field in RuleDoc.DocumentElement.SelectNodes("*"))
                {
                    // The entity attribute is passed to the numbering service as the counter key,
                    // and field names the Target attribute that receives the value.
                    if (field.Attributes["entity"] == null)
                        continue;

                    if (field.Attributes["field"] == null)
                        continue;

                    // Check Filter attribute for skipping
                    if (!ValidateFilter(field))
                        continue;

                    string children_entity = field.Attributes["entity"].Value;
                    string children_field  = field.Attributes["field"].Value;

                    filter  = "";
                    length  = 0;
                    defaultValue = "";

                    if (field.Attributes["filter"] != null)
                        filter = field.Attributes["filter"].Value;

                    if (field.Attributes["default"] != null)
                        defaultValue = field.Attributes["default"].Value;

                    if (field.Attributes["length"] != null)
                    {
                        // An unparsable length becomes 0, which leaves the default and the
                        // generated text uncut.
                        bool result = Int32.TryParse(field.Attributes["length"].Value, out length);
                        if (!result)
                            length = 0;
                    }

                    // Example: default ABCDEF with length 4 becomes ABCD.
                    if (length > 0 && defaultValue.Length > length)
                        defaultValue = defaultValue.Substring(0, length);


                    // Example: default NEW, pre-image holds NEW and the Target lacks the field.
                    // Then the Target side is null and differs from NEW, but the pre-image
                    // matches, so the field is renumbered.
                    if (context.MessageName == "Update")
                    {
                        // We need preEntity
                        if (!context.PreEntityImages.Contains("preEntity") || context.PreEntityImages["preEntity"] == null)
                        {
                            // no preEntity so exit
                            continue;
                        }

                        // Retrieve Pre Values from Entity Image
                        Entity preEntity = context.PreEntityImages["preEntity"];
               
                        // Without a Default value there is nothing to reseed
                        if (field.Attributes["default"] == null || field.Attributes["default"].Value == "")
                            continue;

                        if (!entity.Contains(children_field) && !preEntity.Contains(children_field))
                            continue;                 
                        
                        // GetAttributeValue returns null for a missing attribute, which never
                        // equals a non-null defaultValue.
                        if ((entity.GetAttributeValue<string>(children_field) != defaultValue) && (preEntity.GetAttributeValue<string>(children_field) != defaultValue))
                            continue;                               // Only reseed a field that still holds the Default value
                    }
                    else
                    {
                        // Do not modify existing values - filters applies
                        if (CheckSkipModify(field))
                            continue;

                        // Do not modify existing values - filters dont applie
                        if (entity.Contains(children_field))
                        {
                            // A caller-supplied value that is not blank is kept; a null, empty or
                            // whitespace value still gets a number.
                            string value = entity.GetAttributeValue<string>(children_field);
                            if (!string.IsNullOrWhiteSpace(value))
                                continue;
                        }
                    }
                    
                    // Retrieve next value for this autonumber
                    try
                    {
                        // Each call consumes the next number for children_entity on the remote
                        // service. A Success of false or an exception gives the field the default
                        // value, which is an empty string when the rule has none.
                        ResultOfint result = AutoNumber.RetrieveNext(Id, children_entity);
                        if (result.Success)
                        {
                            int id = result.Data;

                            string formattedNumber = string.Empty;
                            // The pre-image is known to exist here, because the Update branch
                            // above skips the field otherwise.
                            if (context.MessageName == "Update")
                            {
                                Entity preEntity = context.PreEntityImages["preEntity"];
                                formattedNumber = NumberFormatter.FormatTemplate(filter, entity, preEntity, id);
                            }
                            else
                            {
                                formattedNumber = NumberFormatter.FormatTemplate(filter, entity, null, id);
                            }

                            // A null template result ends Execute at once, so later fields are not
                            // processed. Otherwise, with length 5, a formatted INV-000123 is cut
                            // to INV-0.
                            if (formattedNumber == null)
                                return;

                            // Check the length
                            if (length > 0 && formattedNumber.Length > length)
                                formattedNumber = formattedNumber.Substring(0, length);

                            // After that set Attribute
                            entity[children_field] = formattedNumber;
                        }
                        else
                        {
                            // Returned Default by retrieval failure
                            entity[children_field] = defaultValue;
                        }
                    }
                    catch
                    {
                        // Returned default for any exceptions
                        entity[children_field] = defaultValue;
                    }
                    
                }
             }
             catch (Exception)
             {
             }
        }

        /// <summary>
        /// Returns false, which skips the field, only when condition is present and parses as true,
        /// ignoring case. An absent attribute or false keeps the field. Any other text makes
        /// Convert.ToBoolean throw FormatException.
        /// </summary>
        private bool ValidateFilter(XmlElement field)
        {
            bool result = true;

            if (field.HasAttribute("condition") && field.Attributes["condition"].Value != null)
            {
                bool bresult = Convert.ToBoolean(field.Attributes["condition"].Value);
                if (true == bresult)
                    result = false;
            }

            return result;
        }

        /// <summary>
        /// Counterpart of ValidateFilter: returns true, skipping the field on non-Update messages,
        /// only when skipmodify parses as true.
        /// </summary>
        private bool CheckSkipModify(XmlElement field)
        {
            bool result = false;

            if (field.HasAttribute("skipmodify") && field.Attributes["skipmodify"].Value != null)
            {
                bool bresult = Convert.ToBoolean(field.Attributes["skipmodify"].Value);
                if (true == bresult)
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Builds a new client on every Execute, using HTTPS transport security, a two-minute send
        /// timeout and size limits raised to Int32.MaxValue so large replies are not rejected.
        /// </summary>
        private static AutoNumberClient GetClient()
        {
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            binding.MaxReceivedMessageSize = Int32.MaxValue;
            binding.MaxBufferPoolSize = Int32.MaxValue;
            binding.SendTimeout = new TimeSpan(0, 2, 0);

            return new AutoNumberClient(binding, new System.ServiceModel.EndpointAddress("https://numbering.example/Services/AutoNumber/AutoNumber.svc"));
        }

    }
}
