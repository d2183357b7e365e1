/*
 * Stops the operation that triggered it when the solution named in the PreSolution pre-image still
 * has dependents. DoesSolutionHasChildren maps that name to a count. Most names count SDK message
 * processing steps through UtilFunctions, while the TelriNia name counts the other solution
 * records. A positive count throws with a message telling the user to remove the steps and clear
 * the flyout checkbox first. A missing image, an empty name or an unrecognised name lets the
 * operation continue.
 */
namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Metadata;

    public class RemoveSolution : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                #region Method Level Members
                #region Initializing Plugin Instances
                ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // An exception thrown here is caught below and rethrown with the same message.
                if (tracingService == null)
                    throw new InvalidPluginExecutionException(Resource.ServiceNotFound);

                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService organizationService = serviceFactory.CreateOrganizationService(context.UserId);
                #endregion                

                #endregion
                // With no pre-images at all there is nothing to check, so the plugin returns and
                // the operation goes ahead.
                if (context.PreEntityImages == null)
                    return;
                if ((context.PreEntityImages.Contains("PreSolution")) && (context.PreEntityImages["PreSolution"] != null))
                {
                    Entity preSolutionEntityImage = context.PreEntityImages["PreSolution"];
                    if (!preSolutionEntityImage.Contains("wbs_name"))
                        return;
                    string nameOfSolution = preSolutionEntityImage.GetAttributeValue<string>("wbs_name");
                    if (string.IsNullOrEmpty(nameOfSolution))
                        return;
                    // An unrecognised name yields -1 and a name with no dependents yields 0;
                    // neither blocks. Only a count of 1 or more does.
                    if (DoesSolutionHasChildren(organizationService, nameOfSolution, context.PrimaryEntityId) > 0)
                    {
                        string messageToAppear = string.Empty;
                        // For a name N other than TelriNia, the text is Resource.NameOfSolution
                        // followed by a quote, N and "Prior to Production remove its plugin
                        // steps.". A newline follows, then "Clear the Flyout Checkbox of N and try
                        // again.".
                        messageToAppear += Resource.NameOfSolution + "' " + nameOfSolution + "' Prior to ";
                        messageToAppear += "Production remove its plugin steps. ";
                        messageToAppear += Environment.NewLine;
                        messageToAppear += "Clear the Flyout Checkbox ";
                        // For the TelriNia record the "of <name>" part is left out of the message.
                        messageToAppear += nameOfSolution != Resource.TelriNia ? "of " + nameOfSolution : "";
                        messageToAppear += " and try again.";
                        
                        
                        // This exception is caught by the handler below, which rethrows it with
                        // the same text and keeps it as the inner exception.
                        throw new InvalidPluginExecutionException(string.Format(messageToAppear));
                    }

                }
            }
            catch (Exception ex)
            {
                // Every failure, including the block above, leaves as an
                // InvalidPluginExecutionException carrying the original message. The user
                // therefore sees the text built above.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
            
        }

        /// <summary>
        /// Returns the dependent count for a known solution name, or -1 when the name matches no
        /// case. Because C# switch labels must be constants, every Resource member used as a case
        /// is a const string.
        /// </summary>
        private int DoesSolutionHasChildren (IOrganizationService organizationService, string nameOfSolution, Guid solutionId)
        {
            int sdkMessageProcessingStepCount = -1;
            switch (nameOfSolution)
            {
                // Each known name queries steps under its own Resource key. For Plugins,
                // Assemblies and BACK, the name constant also serves as the lookup key.
                case Resource.NetSuite:
                    // NetSuite
                   sdkMessageProcessingStepCount=  UtilFunctions.GetSdkMessageProcessingStepCount(organizationService, Resource.NSProcess);
                    break;

                case Resource.Datascribe:
                    // DataScribe
                   sdkMessageProcessingStepCount = UtilFunctions.GetSdkMessageProcessingStepCount(organizationService, Resource.DS);
                    break;

                case Resource.Workflows:
                    // Workflows
                    sdkMessageProcessingStepCount = UtilFunctions.GetSdkMessageProcessingStepCount(organizationService, Resource.workflowProcessing);
                    break;

                case Resource.Plugins:
                    // Plugins
                    sdkMessageProcessingStepCount = UtilFunctions.GetSdkMessageProcessingStepCount(organizationService, Resource.Plugins);
                    break;


                case Resource.Assemblies:
                    //Assemblies        
                    sdkMessageProcessingStepCount = UtilFunctions.GetSdkMessageProcessingStepCount(organizationService, Resource.Assemblies);
                    break;

                case Resource.BACK:
                    // Back
                    sdkMessageProcessingStepCount = UtilFunctions.GetSdkMessageProcessingStepCount(organizationService, Resource.BACK);
                    break;

                // TelriNia counts its own wbs_powerscore_solution records rather than plugin steps.
                case Resource.TelriNia:
                    //TelriNia
                    sdkMessageProcessingStepCount = PluginStepCountForTelriNia(organizationService, solutionId);

                    break;
                 // An unmatched name keeps the -1 default, which the caller treats as no
                 // dependents.
                 default:
                    break;
            }

            return sdkMessageProcessingStepCount;
        }


        /// <summary>
        /// The count excludes solutionId. For example, if the table holds three solution records,
        /// the count for one of them is 2, so the caller blocks the operation.
        /// </summary>
        private int PluginStepCountForTelriNia (IOrganizationService organizationService, Guid solutionId)
        {
            // Every other solution record counts; the one being deleted does not.
            QueryExpression queryForPluginStep = new QueryExpression("wbs_powerscore_solution");
            queryForPluginStep.ColumnSet.AddColumns("name");
            queryForPluginStep.Criteria.AddCondition("wbs_powerscore_solutionid", ConditionOperator.NotEqual, solutionId);
            // The caller only tests whether the count is above zero, so one page of results is
            // enough.
            EntityCollection EntityCollection = organizationService.RetrieveMultiple(queryForPluginStep);
            return EntityCollection.Entities.Count;
        }

    }
}
