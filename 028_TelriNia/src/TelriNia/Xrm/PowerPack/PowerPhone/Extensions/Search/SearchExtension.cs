/*
 * Handles a "search=<text>" request. It confirms PowerPhone registration, then loads settings and
 * the list of configured entities from ConfigExtension. It normalizes the search text and queries
 * each configured entity, turning every match into a SearchRecord with a reading pane. Results and
 * page settings are exposed through read-only DataMember properties and returned by ToJSONString.
 * The private fields are shared state: GetConfigInfo must run before prefix stripping and
 * SearchEntity because it fills _stripPrefix and _useWildcard. _records must also exist before
 * LoadRecords adds to it.
 */
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config;
using TelriNia.Xrm.PowerPack.Registration;
using Hashing;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using AttributeMetadata = TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Config.AttributeMetadata;
using ConfigEntity = TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Config.ConfigEntity;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Search
{
  [DataContract]
  public class SearchExtension: DrariVan
  {
    #region Constructor

    public SearchExtension() : base() { }

    #endregion

    #region Data Members

    [DataMember]
    public bool Success
    {
      get
      {
        return _success;
      }
      set
      {
      }
    }

    [DataMember]
    public string ErrorMessage
    {
      get
      {
        return _errorMessage;
      }
      set
      {
      }
    }

    [DataMember]
    public List<SearchRecord> Records
    {
        get
        {
            return _records;
        }
        set
        {
        }
    }

    [DataMember]
    public string SearchPage
    {
        get
        {
            return _searchPage;
        }
        set
        {
        }
    }

    [DataMember]
    public string RecordPage
    {
        get
        {
            return _recordPage;
        }
        set
        {
        }
    }

    #endregion

    #region Private Variables

    /// <summary>
    /// Created only in Execute after the input checks pass, so a request rejected before that point
    /// reports Records as null.
    /// </summary>
    private List<SearchRecord> _records;
    private string _searchPage;
    private bool _useWildcard;
    private string _recordPage;
    private string _stripPrefix;
    private bool _success = false;
    private string _errorMessage = "";

    #endregion

    #region Public Methods

    public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
    {
      try
      {
        if (strParams.StartsWith("search="))
        {
          // Drops the 7-character "search=" prefix, e.g. "search=555-1234" leaves "555-1234".
          string search = strParams.Substring(7);

          if (search != "")
          {
            LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo
            {
              EntityName = "POPowerPhone_Setting",
              NameField = "POPowerPhone_name",
              ValueField = ResourceStrings.LicenseField,
              NameFieldValue = "License_Key"
            }, ResourceStrings.ProductPowerPhone, pvdr);

            _records = new List<SearchRecord>();
            ProcessRequest(pvdr, svc, search);
          }
          else
            throw new ArgumentNullException("There must be a search string in the paramArray parameter.");
        }
        else
          throw new ArgumentNullException("The paramArray parameter should start with \"search=\".");

        // Reached only when ProcessRequest finishes without an exception, so Success is true only
        // for a completed search.
        _success = true;
      }
      catch(Exception ex)
      {
        // Every exception, including the input checks above, ends here; Success stays false and
        // the caller gets a result object instead of a thrown error.
        _errorMessage = "Error searching: " + ex.Message;
      }

      return this.ToJSONString();
    }

    #endregion

    #region Private Methods

    private void ProcessRequest(IServiceProvider pvdr, IOrganizationService svc, string search)
    {
      IOrganizationServiceFactory factory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
      IPluginExecutionContext crmContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
      // Record queries run as the calling user (crmContext.UserId); the svc passed in is used only
      // to read configuration.
      IOrganizationService orgSvc = factory.CreateOrganizationService(crmContext.UserId);

      List<ConfigEntity> entities = GetConfigInfo(pvdr, svc);

      // StripPrefix is a comma-separated list, and only the first prefix that matches is removed.
      // With "+1,1", "+15551234" becomes "5551234". This runs before punctuation removal, so
      // prefixes must match the raw input.
      if (_stripPrefix != null && _stripPrefix != "")
      {
        string[] prefixes = _stripPrefix.Split(',');
        foreach (string prefix in prefixes)
        {
          if (search.StartsWith(prefix))
          {
            search = search.Substring((prefix).Length);
            break;
          }
        }
      }


      // Removes every character that is not a word character, e.g. "(555) 123-4567" becomes
      // "5551234567".
      search = System.Text.RegularExpressions.Regex.Replace(search, @"[^\w\d]", string.Empty);

      foreach (ConfigEntity entity in entities)
      {
        SearchEntity(entity, orgSvc, search);
      }
    }

    private List<ConfigEntity> GetConfigInfo(IServiceProvider pvdr, IOrganizationService svc)
    {
      ConfigExtension config = new ConfigExtension();
      // After this call, config.Settings and config.Setup are read to fill the shared fields and
      // the entity list.
      config.Execute("<Setup", pvdr, svc);

      _searchPage = config.Settings.SearchPage;
      _recordPage = config.Settings.RecordPage;
      _stripPrefix = config.Settings.StripPrefix;
      _useWildcard = config.Settings.UseWildcard;

      return config.Setup;
    }

    private void SearchEntity(ConfigEntity entity, IOrganizationService svc, string search)
    {
      ConditionBuilder conditionBuilder = new ConditionBuilder();
      // Conditions are built against this padded text, and the wildcard setting is passed in to
      // produce it.
      string paddedSearch = conditionBuilder.PadText(search, _useWildcard);

      QueryExpression query = new QueryExpression();
      query.EntityName = entity.EntityName;
      query.Criteria.FilterOperator = LogicalOperator.And;
      // The built conditions are all joined with And; query is passed by ref to BuildConditions.
      query.Criteria.Conditions.AddRange(conditionBuilder.BuildConditions(entity, paddedSearch, ref query));
      query.ColumnSet.AddColumns(conditionBuilder.GetAttributeNames(entity));
      query.NoLock = true;
      // Caps each entity at 50 rows, so the total number of records is at most 50 times the number
      // of configured entities.
      query.TopCount = 50;

      _errorMessage = _errorMessage + (entity.EntityName + entity.SearchRules);

      EntityCollection matches = svc.RetrieveMultiple(query);

      // A null collection raises an exception that Execute turns into ErrorMessage; an empty one
      // simply adds no records.
      if (matches != null)
      {
        if (matches.Entities.Count > 0)
          LoadRecords(matches.Entities, entity);
      }
      else
        throw new Exception("Error retrieving search data for entity: " + entity.EntityDisplay + " search rules.");
    }

    /// <summary>
    /// Maps each returned row into a SearchRecord. Name and Detail stay null when their mapping is
    /// not configured.
    /// </summary>
    private void LoadRecords(DataCollection<Entity> entities, ConfigEntity entityInfo)
    {
      foreach (var entity in entities)
      {
        SearchRecord record = new SearchRecord
        {
          Id = entity.Id,
          LogicalName = entity.LogicalName,
          Name = entityInfo.MapName == null ? null : GetRecordAttribute(entity.GetAttributeValue<object>(entityInfo.MapName.LogicalName), entityInfo.MapName.LogicalName, entity),
          Detail = entityInfo.MapDetail == null ? null : GetRecordAttribute(entity.GetAttributeValue<object>(entityInfo.MapDetail.LogicalName), entityInfo.MapDetail.LogicalName, entity),
          CreatedOn = GetRecordAttribute(entity.GetAttributeValue<DateTime>("createdon"), "createdon", entity),
          Type = entityInfo.EntityDisplay,
          Pane = CreateReadingPane(entityInfo, entity),
          IconUrl = entityInfo.IconUrl
        };

        // PopRelated is set only when configured and the row holds an EntityReference in that
        // attribute; it is then a two-item array of logical name and id string.
        if(entityInfo.PopRelated != null)
        {
            var relEntityRef = entity.GetAttributeValue<EntityReference>(entityInfo.PopRelated.LogicalName);
            if(relEntityRef != null)
            {
                record.PopRelated = new string[] { relEntityRef.LogicalName, relEntityRef.Id.ToString() };
            }
        }

        _records.Add(record);
      }
    }

    /// <summary>
    /// Turns an attribute value into display text, or null when the value is null. The server's
    /// formatted value comes first. Otherwise non-object types use Convert.ToString, an
    /// EntityReference gives its Name, and Money or OptionSetValue give their numeric Value. For
    /// example, an OptionSetValue of 3 with no formatted value yields "3".
    /// </summary>
    private string GetRecordAttribute(object attribute, string attributeName, Entity entity)
    {
      string value = null;

      if (attribute != null)
      {
        if (entity.FormattedValues.ContainsKey(attributeName))
        {
          value = entity.FormattedValues[attributeName];
        }

        if (value == null)
        {

          if (Convert.GetTypeCode(attribute) != TypeCode.Object)
            value = Convert.ToString(attribute);
          else
          {
            Type attType = attribute.GetType();
            if (attType == typeof(EntityReference))
              value = ((EntityReference)attribute).Name;
            else if (attType == typeof(Money))
              value = Convert.ToString(((Money)attribute).Value);
            else if (attType == typeof(OptionSetValue))
              value = Convert.ToString(((OptionSetValue)attribute).Value);
            else
              value = attribute.ToString();
          }
        }
      }

      return value;
    }

    private ReadingPane CreateReadingPane(ConfigEntity entityInfo, Entity entity)
    {
      ReadingPane pane = new ReadingPane
      {
        Title = entityInfo.Subject == null ? null : GetRecordAttribute(entity.GetAttributeValue<object>(entityInfo.Subject.LogicalName), entityInfo.Subject.LogicalName, entity),
        Description = entityInfo.Description == null ? null : GetRecordAttribute(entity.GetAttributeValue<object>(entityInfo.Description.LogicalName), entityInfo.Description.LogicalName, entity),
        Regarding = entityInfo.Regarding == null ? null : GetRecordAttribute(entity.GetAttributeValue<object>(entityInfo.Regarding.LogicalName), entityInfo.Regarding.LogicalName, entity)
      };

      // pane.Regarding is non-null only when Regarding is configured and its attribute had a
      // value, so GetType has an object. An EntityReference without a name or formatted value
      // leaves Regarding null, and RegardingId is not set.
      if ((pane.Regarding != null)
          && (entity.GetAttributeValue<object>(entityInfo.Regarding.LogicalName).GetType() == typeof(EntityReference)))
      {
        EntityReference er = entity.GetAttributeValue<EntityReference>(entityInfo.Regarding.LogicalName);
        pane.RegardingId = er.Id;
        pane.RegardingType = er.LogicalName;
      }

      pane.Attributes = new List<PaneAttribute>();
      // A null Attributes list yields an empty pane attribute list rather than a null one.
      foreach (AttributeMetadata attribute in entityInfo.Attributes ?? new List<AttributeMetadata>())
      {
        pane.Attributes.Add(new PaneAttribute() { Display = attribute.UserDisplay, Value = GetRecordAttribute(entity.GetAttributeValue<object>(attribute.LogicalName), attribute.LogicalName, entity) });
      }


      return pane;
    }

    #endregion

  }
}
