/*
 * Post-processes a retrieved record when the output entity has one specific logical name and
 * carries a counter id. It looks up the current counter value through the number client and writes
 * it into an attribute of that same entity. The license key for the operation id comes from
 * getLiceneKey, which reads the single configuration record. A failure of the lookup itself writes
 * a fixed placeholder instead of stopping the retrieve.
 */
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber
{
    using System;

    using AutoNumbering;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    public class RetrieveData : IPlugin
    {
        public RetrieveData()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
            }

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            try
            {
                Microsoft.Xrm.Sdk.Entity entity;
                // Only an output holding an Entity under this key is handled; other messages and
                // shapes return untouched.
                if (!context.OutputParameters.Contains("BusinessEntity") || !(context.OutputParameters["BusinessEntity"] is Microsoft.Xrm.Sdk.Entity))
                {
                    return;
                }

                entity = (Microsoft.Xrm.Sdk.Entity)context.OutputParameters["BusinessEntity"];

                if (entity.LogicalName != StringResolver.ResolveString(1121))
                {
                    return;
                }

                // Zero or several configuration records give null here, and the record is returned
                // unchanged.
                string licenseKey = getLiceneKey(service);
                if (licenseKey == null)
                {
                    return;
                }

                TelriNia.Xrm.PowerPack.PowerAutoNumber.Library.OperationId opId =
                    QueryHelper.CreateOperationId(
                        context.OrganizationId,
                        context.OrganizationName,
                        licenseKey);

                bool isNrm1Enabled = false;

                var clientProxy = QueryHelper.CreateAutoNumberClient(service, out isNrm1Enabled);

                if (!entity.Contains(StringResolver.ResolveString(1162)))
                {
                    return;
                }

                // The cast assumes the attribute holds a Guid; any other type throws and reaches
                // the outer catch.
                Guid powerAutoNumberCounterId = (Guid)entity[StringResolver.ResolveString(1162)];

                try
                {
                    var resultOfint = clientProxy.RetrieveCurrent(opId, powerAutoNumberCounterId.ToString());

                    // When the registration check fails, the fetched result is marked failed, so
                    // the attribute keeps its retrieved value instead of receiving the current
                    // one.
                    if (isNrm1Enabled == false)
                    {
                        bool iscrtstatus =
                            TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber.Util.CustomServiceHelper.
                                CustomRegistrationCheck(serviceProvider);

                        if (!iscrtstatus)
                        {
                            resultOfint.Success = false;
                        }
                    }

                    if (resultOfint.Success)
                    {
                        // Writing to the output entity changes the record the caller receives; the
                        // counter value is stored as a string.
                        entity[StringResolver.ResolveString(1207)] = resultOfint.Data.ToString();
                    }
                }
                catch
                {
                    // Any exception from the client call or the registration check is swallowed
                    // here and replaces the value with a fixed text, so the retrieve still
                    // succeeds.
                    entity[StringResolver.ResolveString(1207)] = StringResolver.ResolveString(1244);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception is not attached.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        public static string getLiceneKey(IOrganizationService service)
        {
            // Requires exactly one configuration entry, and that entity must carry the resolved
            // attribute or the indexer throws.
            EntityCollection settings = QueryHelper.RetrieveConfigEntries(service);

            if (settings.Entities.Count != 1)
            {
                return null;
            }

            string licenseKey =
                settings.Entities[0].Attributes[StringResolver.ResolveString(1355)]
                    .ToString();

            return licenseKey;
        }
    }
}
