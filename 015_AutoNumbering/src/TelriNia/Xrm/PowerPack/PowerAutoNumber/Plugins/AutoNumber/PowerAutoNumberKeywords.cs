/*
 * Custom-action plugin that produces the next formatted number for a requested attribute. The
 * constructor parses the secure configuration XML once. Its root holds an attribute used to build
 * an OperationId, and each child element describes one numbered attribute. Execute finds each
 * child whose field or alternate value equals the request's type input, asks the number client for
 * the next counter value of that child's entity, expands the child's pattern around it and writes
 * success, message and value to the output parameters. Failures inside the main try become output
 * values instead of exceptions.
 */
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber
{
    using System;
    using System.ServiceModel;
    using System.Xml;

    using AutoNumbering;

    using Microsoft.Xrm.Sdk;

    using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;

    public class PowerAutoNumberKeywords : IPlugin
    {

        /// <summary>
        /// Null when no secure config was supplied; Execute then throws before doing any work.
        /// </summary>
        private XmlDocument secureConfigDoc;

        public PowerAutoNumberKeywords(string unsecureConfig, string secureConfig)
        {
            // Malformed XML makes LoadXml throw here, during plugin construction, rather than in
            // Execute.
            if (secureConfig != null && secureConfig != string.Empty)
            {
                this.secureConfigDoc = new XmlDocument();
                // With no resolver, the document fetches no external DTDs or entities while
                // loading.
                this.secureConfigDoc.XmlResolver = null;
                this.secureConfigDoc.LoadXml(secureConfig);
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            if (this.secureConfigDoc == null || this.secureConfigDoc.DocumentElement == null
                || this.secureConfigDoc.DocumentElement.ChildNodes == null)
            {
                throw new InvalidPluginExecutionException("Secure config not found");
            }

            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
            }

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id yields a service that runs as the system user, independent of the
            // caller's privileges.
            IOrganizationService serviceWithPlugin = serviceFactory.CreateOrganizationService(null);

            // Runs outside the try, so anything it throws is not turned into output parameters.
            QueryHelper.GetLicenseKeyStatus(context, serviceWithPlugin);

            try
            {
                // Without this root attribute there is nothing to build the operation id from, so
                // the action returns and leaves the outputs untouched.
                if (!this.secureConfigDoc.DocumentElement.HasAttribute(StringResolver.ResolveString(352)))
                {
                    return;
                }

                OperationId opId =
                    QueryHelper.CreateOperationId(
                            context.OrganizationId,
                            context.OrganizationName,
                            this.secureConfigDoc.DocumentElement.Attributes[StringResolver.ResolveString(352)].Value);
                bool isNrm1Enabled = false;

                var clientProxy = QueryHelper.CreateAutoNumberClient(serviceWithPlugin, out isNrm1Enabled);

                // A null input value throws on ToString inside the try and ends in the catch
                // outputs.
                string attributeType = context.InputParameters[StringResolver.ResolveString(717)].ToString();

                // An empty type sets the failure outputs and stops there.
                if (string.IsNullOrEmpty(attributeType))
                {
                    context.OutputParameters[StringResolver.ResolveString(732)] = false;
                    context.OutputParameters[StringResolver.ResolveString(747)] = StringResolver.ResolveString(762);
                    context.OutputParameters[StringResolver.ResolveString(817)] = null;
                    return;
                }

                string attributeKey = string.Empty;
                string attributeValue = string.Empty;
                bool attributeFound = false;

                // Every enabled child that has both required attributes is tested, and the loop
                // never breaks. Each match calls RetrieveNext, using up one counter value, and a
                // later match overwrites the outputs of an earlier one.
                foreach (XmlElement childNode in this.secureConfigDoc.DocumentElement.SelectNodes("*"))
                {
                    if (childNode.Attributes[StringResolver.ResolveString(363)] == null)
                    {
                        continue;
                    }

                    if (childNode.Attributes[StringResolver.ResolveString(388)] == null)
                    {
                        continue;
                    }

                    if (!this.CheckifNotDisabled(childNode))
                    {
                        continue;
                    }

                    string attributeEntity = childNode.Attributes[StringResolver.ResolveString(363)].Value;
                    string field = childNode.Attributes[StringResolver.ResolveString(388)].Value;

                    // Read before the match test so a request naming this alternate value also
                    // matches; children that lack the attribute get an empty value.
                    attributeValue = string.Empty;
                    if (childNode.Attributes[StringResolver.ResolveString(420)] != null)
                    {
                        attributeValue = childNode.Attributes[StringResolver.ResolveString(420)].Value;
                    }

                    // Example: for a child with field "a" and alternate "b", a request of either
                    // "a" or "b" matches. A child without the alternate attribute matches only on
                    // its field, because an empty request has already returned above.
                    if (attributeType != field && attributeType != attributeValue)
                    {
                        continue;
                    }

                    // Set before the number is fetched, so a later failure still counts as found
                    // and the not-found message is not written.
                    attributeFound = true;
                    if (childNode.Attributes[StringResolver.ResolveString(397)] != null)
                    {
                        attributeKey = childNode.Attributes[StringResolver.ResolveString(397)].Value;
                    }

                    if (childNode.Attributes[StringResolver.ResolveString(420)] != null)
                    {
                        attributeValue = childNode.Attributes[StringResolver.ResolveString(420)].Value;
                    }

                    // When the client reports this flag off, a registration check through the
                    // service provider gates the request; otherwise the number is fetched
                    // directly.
                    if (isNrm1Enabled == false)
                    {
                        bool iscrtstatus =
                            TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber.Util.CustomServiceHelper.
                                CustomRegistrationCheck(serviceProvider);

                        // On a failed check no number is requested; the outputs carry the failure
                        // flag, the alternate value and a fixed message.
                        if (!iscrtstatus)
                        {
                            context.OutputParameters[StringResolver.ResolveString(732)] = false;
                            context.OutputParameters[StringResolver.ResolveString(817)] = attributeValue;
                            context.OutputParameters[StringResolver.ResolveString(747)] = StringResolver.ResolveString(826);
                        }
                        else
                        {
                            var resultOfint = clientProxy.RetrieveNext(opId, attributeEntity);
                            // A failed result passes the service's message through and returns the
                            // alternate value in place of a number.
                            if (!resultOfint.Success)
                            {
                                context.OutputParameters[StringResolver.ResolveString(732)] = false;
                                context.OutputParameters[StringResolver.ResolveString(817)] = attributeValue;
                                context.OutputParameters[StringResolver.ResolveString(747)] = resultOfint.Message;
                            }
                            else
                            {
                                int returnValue = resultOfint.Data;

                                string autonumberStr = string.Empty;
                                // The child's pattern attribute, empty when absent, is expanded
                                // with the counter value. A null result returns before this child
                                // sets any success outputs.
                                autonumberStr = PatternFormatter.ExpandTokens(attributeKey, returnValue);
                                if (autonumberStr == null)
                                {
                                    return;
                                }

                                context.OutputParameters[StringResolver.ResolveString(732)] = true;
                                context.OutputParameters[StringResolver.ResolveString(817)] = autonumberStr;
                            }
                        }
                    }
                    else
                    {
                        var resultOfint = clientProxy.RetrieveNext(opId, attributeEntity);
                        if (!resultOfint.Success)
                        {
                            context.OutputParameters[StringResolver.ResolveString(732)] = false;
                            context.OutputParameters[StringResolver.ResolveString(817)] = attributeValue;
                            context.OutputParameters[StringResolver.ResolveString(747)] = resultOfint.Message;
                        }
                        else
                        {
                            int returnValue = resultOfint.Data;

                            string autonumberStr = string.Empty;
                            autonumberStr = PatternFormatter.ExpandTokens(
                                    attributeKey,
                                    returnValue);
                            if (autonumberStr == null)
                            {
                                return;
                            }

                            context.OutputParameters[StringResolver.ResolveString(732)] = true;
                            context.OutputParameters[StringResolver.ResolveString(817)] = autonumberStr;
                        }
                    }
                }

                // Reached only when no enabled child matched, which includes a config with no
                // children.
                if (!attributeFound)
                {
                    context.OutputParameters[StringResolver.ResolveString(732)] = false;
                    context.OutputParameters[StringResolver.ResolveString(747)] = StringResolver.ResolveString(897);
                    context.OutputParameters[StringResolver.ResolveString(817)] = null;
                }
            }
            catch (Exception ex)
            {
                context.OutputParameters[StringResolver.ResolveString(732)] = false;
                // The stack trace goes into the message output so the caller sees where the
                // failure arose; the action itself still completes without throwing.
                context.OutputParameters[StringResolver.ResolveString(747)] = string.Format("Exception: {0}.{1}", ex.Message, ex.StackTrace);
                context.OutputParameters[StringResolver.ResolveString(817)] = null;
            }
        }

        #region Utils Method

        /// <summary>
        /// Returns false only when the checked attribute's value parses as true, and a missing
        /// attribute means enabled. Example: "True" gives false and "false" gives true. A value
        /// such as "yes" makes Convert.ToBoolean throw FormatException, which Execute's catch turns
        /// into failure outputs.
        /// </summary>
        private bool CheckifNotDisabled(XmlElement node)
        {
            bool enabled = true;
            if (node.HasAttribute(StringResolver.ResolveString(534)) && node.Attributes[StringResolver.ResolveString(534)].Value != null)
            {
                if (Convert.ToBoolean(node.Attributes[StringResolver.ResolveString(534)].Value))
                {
                    enabled = false;
                }
            }

            return enabled;
        }

        #endregion
    }
}
