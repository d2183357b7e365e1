// Stand-in for the CRM server's field-level security: a user's attribute privileges are the field permissions
// (fieldpermission) of the field security profiles joined to the user (systemuserprofiles), from the stored records.
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse OnRetrievePrincipalAttributePrivileges(OrganizationRequest r, Guid userId)
        {
            var principal = (EntityReference)r["Principal"];
            var profiles = Rows("systemuserprofiles").Where(p => Equals(p["systemuserid"], principal.Id)).Select(p => (Guid)p["fieldsecurityprofileid"]).ToList();
            var privileges = new AttributePrivilegeCollection();
            foreach (var f in Rows("fieldpermission").Where(f => profiles.Contains(f.GetAttributeValue<EntityReference>("fieldsecurityprofileid").Id)))
            {
                // The SDK's AttributePrivilege has no public setters: set them as the server's deserializer does.
                var privilege = new AttributePrivilege();
                void Set(string property, object value) => typeof(AttributePrivilege).GetProperty(property).SetValue(privilege, value);
                Set("AttributeId", Metadata.Attribute(f.GetAttributeValue<string>("entityname"), f.GetAttributeValue<string>("attributelogicalname")).MetadataId.Value);
                foreach (var can in new[] { "CanRead", "CanCreate", "CanUpdate" })
                    Set(can, f.GetAttributeValue<OptionSetValue>(can.ToLowerInvariant())?.Value ?? 0);
                privileges.Add(privilege);
            }
            return Response<RetrievePrincipalAttributePrivilegesResponse>(("AttributePrivileges", privileges));
        }
    }
}
