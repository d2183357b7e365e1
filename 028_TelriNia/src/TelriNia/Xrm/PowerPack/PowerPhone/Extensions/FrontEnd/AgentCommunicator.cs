/*
 * Reads the PowerPhone license key and the current organization's id and name, then returns this
 * object through ToJSONString. Execute first builds a LicenseKeyStatus for the
 * POPowerPhone_Setting record named License_Key. It then queries that same setting itself and
 * reads the organization from the plugin execution context. It stores all three values in private
 * fields, which the DataMember getters expose. The setters do nothing, so these values come only
 * from Execute.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.FrontEnd
{
  [DataContract]
  public class AgentCommunicator: DrariVan
  {
    [DataMember]
    public Guid OrgId
    {
      get
      {
        return _orgId;
      }
      set
      {
      }
    }

    [DataMember]
    public string OrgName
    {
      get
      {
        return _orgName;
      }
      set
      {
      }
    }

    [DataMember]
    public string License
    {
      get
      {
        return _license;
      }
      set
      {
      }
    }

    #region Private Variables

    private Guid _orgId;
    private string _orgName;
    private string _license;

    #endregion
    public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
    {
      string strLicense = null;
      LicenseKeyStatus license = new LicenseKeyStatus(new TelriNia.Xrm.PowerPack.Registration.ConfigEntityInfo
      {
        EntityName = "POPowerPhone_Setting",
        NameField = "POPowerPhone_name",
        ValueField = ResourceStrings.LicenseField,
        NameFieldValue = "License_Key"
      }, ResourceStrings.ProductPowerPhone, pvdr); // makes sure the license is configured

      //Get the license key
      QueryExpression qry = new QueryExpression("POPowerPhone_Setting");
      qry.ColumnSet = new ColumnSet("createdon", "POPowerPhone_name", ResourceStrings.LicenseField);
      // Newest first, so if several License_Key records exist, the most recently created one
      // supplies the key.
      qry.Orders.Add(new OrderExpression("createdon", OrderType.Descending));
  
      FilterExpression qryFilter = new FilterExpression(LogicalOperator.And);
      qryFilter.AddCondition("POPowerPhone_name", ConditionOperator.Equal, "License_Key");
      qry.Criteria.AddFilter(qryFilter);
  
      // FirstOrDefault gives null when no setting row matches; strLicense then stays null and
      // License is reported as null.
      Entity ent = svc.RetrieveMultiple(qry).Entities.FirstOrDefault();
      if (ent != null)
      {
        strLicense = ent.GetAttributeValue<string>(ResourceStrings.LicenseField);
      }
      //Get the current CRM org
      IPluginExecutionContext crmContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
      // The fields must be assigned before ToJSONString so the getters return this call's values.
      _orgId = crmContext.OrganizationId;
      _orgName = crmContext.OrganizationName;
      _license = strLicense;

      return this.ToJSONString();
    }
  }
}
