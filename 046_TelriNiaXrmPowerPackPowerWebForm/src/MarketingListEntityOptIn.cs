/*
 * Finds an active contact whose primary email matches the gic_formentityemail value on a
 * gic_profile, gic_formentity or gic_profilesection target and links that contact through
 * gic_contact. On an update with no matching contact, it clears gic_contact if the pre-image held
 * one. All changes are made only on the in-memory Target entity, and no Update call is issued.
 * Errors raised inside the try block are caught and traced, so they do not fail the triggering
 * operation.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// Links the target record to a contact with a matching email address.
    /// </summary>
    public class MarketingListEntityOptIn : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Get Execution Context
            var context = (IPluginExecutionContext)serviceProvider
                                            .GetService(typeof(IPluginExecutionContext));

            //Get Organization Service for the calling user
            var factory = (IOrganizationServiceFactory)serviceProvider
                                                .GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the contact lookup only returns contacts
            // that user is allowed to read.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            //Get service to write logs to Trace Log
            var tracingService = (ITracingService)serviceProvider
                                                .GetService(typeof(ITracingService));

            // This throw sits outside the try block, so unlike the later errors it does fail the
            // operation.
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Tracing Service is not initalized.");
            }
            tracingService.Trace("MarketingListEntityOptIn.cs Execute called: MessageName=" +
                                 context.MessageName);
            try
            {
                // ServicePointManager is static, so this sets TLS 1.2 for outgoing .NET
                // connections across the whole process, not just this plugin.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // Obtain the target entity from the input paramters.
                if (context.InputParameters.Contains("Target") &&
                    context.InputParameters["Target"] is Entity)
                {
                    //Get the Profile Form
                    Entity destinationEntity = (Entity)context.InputParameters["Target"];

                    // Entities allowed.
                    if (destinationEntity.LogicalName != "gic_profile"
                        && destinationEntity.LogicalName != "gic_formentity"
                        && destinationEntity.LogicalName != "gic_profilesection")
                    {
                        // Because this is thrown inside the try block, it is caught below and only
                        // traced, and the target passes through unchanged.
                        throw new Exception("[Opt In] Entity not supported.");
                    }

                    tracingService.Trace("Target entity found from input paramters.");
                    string emailAddress = "";

                    // Check if the email is already on the form.
                    if (destinationEntity.Contains("gic_formentityemail"))
                    {
                        emailAddress = destinationEntity.GetAttributeValue<string>("gic_formentityemail");
                    }
                    else
                    {
                        // If the message did not carry the email attribute, for example an update
                        // that touched other fields, any existing gic_contact link is left as it
                        // is.
                        return;
                    }

                    QueryExpression queryContacts = new QueryExpression()
                    {
                        EntityName = "contact",
                        ColumnSet = new ColumnSet("emailaddress1", "statecode"),
                        Distinct = false,
                        Criteria = {
                                    Filters = {
                                                new FilterExpression()
                                                {
                                                    // Only active contacts are linked.
                                                    FilterOperator = LogicalOperator.And,
                                                    Conditions = {
                                                                    new ConditionExpression(
                                                                      "emailaddress1",
                                                                      ConditionOperator.Equal,
                                                                      emailAddress),
                                                                    new ConditionExpression(
                                                                      "statecode",
                                                                      ConditionOperator.Equal,
                                                                      0)
                                                                 }
                                                }
                             }
                       }
                    };

                    // Both conditions must hold: emailaddress1 must equal the form email exactly,
                    // and statecode must be 0.
                    EntityCollection contacts = service.RetrieveMultiple(queryContacts);
                    if (contacts == null)
                    {
                        throw new Exception("Couldn't retrieve contacts.");
                    }

                    // Several active contacts can share one email, and the query sets no ordering,
                    // so which one lands first is not fixed.
                    if (contacts.Entities.Count > 0) // Email match found
                    {
                        destinationEntity.Attributes["gic_contact"] = contacts.Entities[0].ToEntityReference();
                    }
                    else if (context.MessageName.ToLower() == "update")
                    {
                        // This case covers an update where the email changed to one that no active
                        // contact has, so the old link no longer fits.
                        tracingService.Trace("Checking for contact in preimage.");

                        Entity preImage = new Entity();
                        //Check if preImage is registered and avaliable to access
                        if (!context.PreEntityImages.Contains("preImage"))
                            throw new InvalidPluginExecutionException("PreImage is configured incorrectly!");

                        preImage = context.PreEntityImages["preImage"];
                        // The link is cleared only when the pre-image includes a gic_contact
                        // attribute; a record that had no contact is left untouched.
                        if (preImage.Contains("gic_contact"))
                        {
                            tracingService.Trace("Clearing contact on profile.");
                            // Writing null into the target's attribute unlinks the contact when
                            // the record is saved.
                            destinationEntity.Attributes["gic_contact"] = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the block above ends here, including
                // InvalidPluginExecutionException, and only its message is traced.
                tracingService.Trace("Error while processing [OptIn] plugin " + ex.Message);
            }
        }
    }
}
