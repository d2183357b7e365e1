using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Operations.WorkflowAssemblies.Helper
{
    public static partial class ConversionHelper
    {
        /// <summary>
        /// Returns the value of the option whose label is the given text (case-insensitive), or -1
        /// when the attribute has no such option.
        /// </summary>
        public static int getOptionSetValue(string entityName, string attributeName, string optionLabel, IOrganizationService service)
        {
            var response = (RetrieveAttributeResponse)service.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attributeName,
                RetrieveAsIfPublished = true
            });
            var options = ((EnumAttributeMetadata)response.AttributeMetadata).OptionSet.Options;
            var option = options.FirstOrDefault(o => o.Label != null && o.Label.UserLocalizedLabel != null
                && string.Equals(o.Label.UserLocalizedLabel.Label, optionLabel, StringComparison.OrdinalIgnoreCase));
            return option != null && option.Value.HasValue ? option.Value.Value : -1;
        }
    }
}
