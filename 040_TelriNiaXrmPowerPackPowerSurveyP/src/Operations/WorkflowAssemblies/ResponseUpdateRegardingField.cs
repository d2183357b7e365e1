/*
 * A workflow step that runs on a sent survey response and writes one typed value onto the record
 * the response's activity is regarding. It first checks a licence: it confirms that the
 * pspc_powerpackconfig entity exists, reads the config record named PowerSurveyPlus, and requires
 * LicenseKeyStatus to report CurrentRegistrationConfirmed. It then follows two lookups, response
 * to pspc_sentto_id, then that record's regardingobjectid, and builds an update holding only the
 * field named by FieldSchemaName. ConversionHelper turns the Value text into that field's type
 * using the regarding entity's metadata before the update is sent. Any failed check or missing
 * link throws, which stops the workflow step.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Activities;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.WorkflowAssemblies.Helper;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.WorkflowAssemblies
{
    public class ResponseUpdateRegardingField : CodeActivity
    {
        /// <summary>
        /// Logical name of the attribute to set on the regarding record; it is used both as the
        /// metadata lookup key and as the update attribute key.
        /// </summary>
        [Input("FieldSchemaName")]
        public InArgument<string> FieldSchemaName { get; set; }

        /// <summary>
        /// Text form of the new value; it is converted to the attribute's type, so "7" for an
        /// Integer field becomes the int 7.
        /// </summary>
        [Input("Value")]
        public InArgument<string> Value{ get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            try
            {
                ITracingService tracingService = executionContext.GetExtension<ITracingService>();
                IWorkflowContext workflowContext = executionContext.GetExtension<IWorkflowContext>();

                if (workflowContext != null)
                {
                    tracingService.Trace("EntityCreatedHandler.cs - Step 1: Entered Execute().");
                }

                // The service runs as the workflow context's user, so the final update is subject
                // to that user's privileges.
                IOrganizationService service = executionContext.GetExtension<IOrganizationServiceFactory>().CreateOrganizationService(workflowContext.UserId);

                if (service != null)
                {
                    tracingService.Trace("EntityCreatedHandler.cs - Step 2: Created Organization Service Object.");
                }

                // Describes where the licence data lives: records of pspc_powerpackconfig whose
                // pspc_name equals "PowerSurveyPlus", with the key in pspc_value.
                ConfigEntityInfo configData = new ConfigEntityInfo()
                {
                    EntityName = "pspc_powerpackconfig",
                    NameField = "pspc_name",
                    ValueField = "pspc_value",
                    NameFieldValue = "PowerSurveyPlus"
                };

                bool valid = false;
                //Check PowerPack license in org and Validate.
                tracingService.Trace("EntityCreatedHandler.cs - Step 3: PowerPack license check.");
                EntityCollection powerPackConfig = getConfigData(configData, service);
                tracingService.Trace("EntityCreatedHandler.cs - Step 4: Config records retrieval done.");

                // When the config entity is missing, getConfigData returns an empty collection, so
                // valid stays false and the licence exception below is thrown.
                if (powerPackConfig.Entities.Count > 0)
                {
                    tracingService.Trace("EntityCreatedHandler.cs - Step 5: Config Record count =" + powerPackConfig.Entities.Count);
                    // Only the first matching config record is checked, and it must hold a
                    // pspc_value attribute before the status object is built.
                    if (powerPackConfig[0].Contains(configData.ValueField.ToString()))
                    {
                        tracingService.Trace("EntityCreatedHandler.cs - Step 6: Create Status object.");
                        // The status object is given the config description, a fixed identifier
                        // string, and the organization's id and name; only its
                        // CurrentRegistrationConfirmed flag decides whether processing goes on.
                        LicenseKeyStatus status = new LicenseKeyStatus(configData, "26D21812-7E38-4882-B41F-8A5F81B08A52", workflowContext.OrganizationId, workflowContext.OrganizationName, service);
                            tracingService.Trace("EntityCreatedHandler.cs - Step 6: Create Status object." + status.Status);
                        if (status.CurrentRegistrationConfirmed)
                        {
                                valid = true;
                            
                        }
                    }
                }

                if (!valid)
                {
                    throw new Exception("License Validation Failed. Running in trial mode.  Please purchase a license.");
                }

                
                // The comparison is case-sensitive and ordinal, so the workflow must be registered
                // on pspc_sentresponse itself.
                if(!workflowContext.PrimaryEntityName.Equals("pspc_sentresponse"))
                      throw new Exception("Step 6 - Failure: This Workflow Activity must be performed within a workflow on the Survey entity");

                tracingService.Trace("EntityCreatedHandler.cs - Step 7: Pull Survey Response -  Primary Entity Id");
                // Only pspc_sentto_id is requested; Contains is false when that lookup is empty,
                // because null attributes are not returned.
                var sentResponse= service.Retrieve(workflowContext.PrimaryEntityName, workflowContext.PrimaryEntityId, new ColumnSet("pspc_sentto_id"));
                var val = Value.Get(executionContext);
                var fieldSchemaName = FieldSchemaName.Get(executionContext);
                if (sentResponse.Contains("pspc_sentto_id"))
                {
                    // A blank or whitespace Value stops here and reaches the same message as a
                    // missing sent-to link.
                    if (!String.IsNullOrWhiteSpace(val))
                    {
                        tracingService.Trace("EntityCreatedHandler.cs - Step 7.1: Pull Regarding ID");
                        // The sent-to lookup's LogicalName decides which entity is read next, so
                        // it must point at a record type that has regardingobjectid.
                        var sentTo = sentResponse.Attributes["pspc_sentto_id"] as EntityReference;

                        var regardingRecord = service.Retrieve(sentTo.LogicalName, sentTo.Id, new ColumnSet("regardingobjectid"));
                        if (regardingRecord.Contains("regardingobjectid"))
                        {
                            tracingService.Trace("EntityCreatedHandler.cs - Step 7.2: Pull Regarding logicalname");
                            var regarding = regardingRecord.Attributes["regardingobjectid"] as EntityReference;
                            // A new entity holding only the id and one attribute makes Update
                            // change just that one field and leave the rest of the regarding
                            // record as it is.
                            var regardingUpdate = new Entity();
                             regardingUpdate.LogicalName = regarding.LogicalName;
                             regardingUpdate.Id = regarding.Id;

                            tracingService.Trace("EntityCreatedHandler.cs - Step 8: Convert");
                            // Conversion uses the regarding record's entity name, so the field
                            // must exist on that entity or the metadata lookup fails.
                            regardingUpdate.Attributes[fieldSchemaName] = ConversionHelper.convertToAttributeType(regarding.LogicalName, fieldSchemaName,val,service);
                            
                            tracingService.Trace("EntityCreatedHandler.cs - Step 09: converted.");

                            tracingService.Trace("EntityCreatedHandler.cs - Step 9.2: Call Update");
                            service.Update(regardingUpdate);
                            tracingService.Trace("EntityCreatedHandler.cs - Step 9.3: Exit Function -  Entity updated successfully");
                        }
                        else
                        {
                            throw new Exception("It does not contain associated regarding object Id for the record to be updated.");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed to retrieve associated regarding object Id for the record to be updated.  Field may be empty or does not contain regarding value.");
                    }
                }
                else
                {
                    throw new Exception("Failed to retrieve associated regarding object Id for the record to be updated.  Field may be empty or does not contain regarding value.");
                }
            }
            catch (Exception)
            {
                // The bare throw rethrows the same exception with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Returns an empty collection when the config entity is absent, so the caller can check
        /// Count without a null check.
        /// </summary>
        private EntityCollection getConfigData(ConfigEntityInfo configData, IOrganizationService service)
        {
            EntityCollection ecoll = new EntityCollection();

            if (checkForConfigEntityExistence(configData, service))
            {
                // the config entity does exist in this org so retrieve the config data
                ConditionExpression condition = new ConditionExpression();
                condition.AttributeName = configData.NameField;
                condition.Operator = ConditionOperator.Equal;
                condition.Values.Add(configData.NameFieldValue);

                FilterExpression filter = new FilterExpression();
                filter.Conditions.Add(condition);

                QueryExpression query = new QueryExpression(configData.EntityName);
                // All columns are requested, so the caller can look for pspc_value on the returned
                // record.
                query.ColumnSet = new ColumnSet(true);
                query.ColumnSet.AllColumns = true;
                query.Criteria.AddFilter(filter);
                ecoll = service.RetrieveMultiple(query);
            }

            return ecoll;
        }

        /// <summary>
        /// Any exception from RetrieveEntityRequest, not just an unknown entity name, makes this
        /// return false, which the caller treats as no licence data.
        /// </summary>
        private bool checkForConfigEntityExistence(ConfigEntityInfo configData, IOrganizationService service)
        {
            try
            {
                // EntityFilters.All asks for the entity's full metadata, though only success or
                // failure of the call is used.
                RetrieveEntityRequest request = new RetrieveEntityRequest
                {
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.All,
                    LogicalName = configData.EntityName
                };

                RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(request);
            }
            catch (System.Exception)
            {
                // means the entity doesn't exist in this org
                return false;
            }
            return true;
        }
    }
}
