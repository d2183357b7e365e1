/*
 * Handles a social-media request given as text of key=value pairs joined by '&', after a license
 * check for the calling organization. A RetrieveMultiple request looks for a contact, then an
 * hss_scoutbounddm record, whose hss_<SocialId> field equals SocialType; for a matched contact it
 * also looks for a case whose title equals scmediaid. A Create request either creates an incident
 * from the parameters or creates a record whose field names come from hss_scmapping rows for the
 * media type. The found or created ids go to GetActionRule, which always builds three action rules
 * and returns them as a JSON string.
 */
#region Using Directives
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using TelriNia.Xrm.Common;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
#endregion

namespace TelriNia.Xrm.PowerPack.PowerSocial
{
  /// <summary>
  /// A data contract, so serializing an instance writes only members tagged DataMember, which here
  /// is ErrorMessage.
  /// </summary>
  [DataContract()]
  public class CrmOperations : DrariVan
  {
    protected static readonly string s_strEntityName = "hss_scmonitoringrule";
    /// <summary>
    /// Starts at ready; Execute sets it to success only just before returning a non-empty result.
    /// </summary>
    protected RetrievePublisherState m_state = RetrievePublisherState.ready;
    protected string m_strErrorMessage = null;

    public CrmOperations ()
    {
    }

    [DataMember]
    public string ErrorMessage {
      get { return m_strErrorMessage; }
      // Assigned values are discarded, so the serialized message always reflects
      // m_strErrorMessage.
      set { }
    }

    /// <summary>
    /// Expects input such as RequestType=2&amp;SocialType=somehandle&amp;SocialId=Twitter, and
    /// returns the JSON from GetActionRule or throws DrariVanException when input is missing or
    /// nothing comes of the request.
    /// </summary>
    public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
    {
      string execReturnVal = string.Empty;
      string mediaId = string.Empty;
      string mediaPrefix = string.Empty;
      string mediaFieldPrefix = "hss_";
      // The default, Retrieve, matches neither branch below, so a request without RequestType 2 or
      // 3 ends in the "Unable to retrieve" exception.
      int nReqType = (int)CrmRequestTypes.Retrieve;
      string mediaContactId = string.Empty;
      string strSocialHandler = string.Empty;
      Dictionary<string, string> dict;
      var context = (IPluginExecutionContext)pvdr.GetService (typeof (IPluginExecutionContext));
      //Run Licensing code
      var licenseKeyStatus = UtilFunctions.GetLicenseStatus(context.OrganizationId, context.OrganizationName, svc);
      // The license is checked before any parsing, so an unconfirmed registration fails even valid
      // input, with the license status message as the error.
      if (!licenseKeyStatus.CurrentRegistrationConfirmed)
        throw new DrariVanException(licenseKeyStatus.StatusMessage);
      try
      {
                if (string.IsNullOrWhiteSpace(strParams))
                    throw new DrariVanException("Invalid input parameters.");
                // Empty entries are kept, so a trailing '&' adds a pair whose key is empty.
                string[] strKeyValues = strParams.Split(new string[] { "&" }, StringSplitOptions.None);
                // Each pair is split on its first '=' only, so a value may itself contain '='.
                // A pair with no '=' gets an empty value, and a repeated key makes ToDictionary
                // throw.
                dict = strKeyValues.Select(value => value.Split(new char[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
                
                Guid userId = context.UserId;
                if (dict.ContainsKey("RequestType"))
                    nReqType = Convert.ToInt32(dict["RequestType"]);
                if (dict.ContainsKey("SocialType") == false || string.IsNullOrWhiteSpace(dict["SocialType"]))
                {
                    throw new DrariVanException("Invalid input parameter - SocialType");
                }
                if (dict.ContainsKey("SocialId") == false || string.IsNullOrWhiteSpace(dict["SocialId"]))
                {
                    throw new DrariVanException("Invalid input parameter - SocialId");
                }
                // For SocialId "Twitter", mediaFieldPrefix becomes "hss_twitter", the field
                // searched on contact records, and mediaId becomes "twitter_", the prefix that
                // picks MediaFields names.
                strSocialHandler = dict["SocialType"];
                mediaFieldPrefix += dict["SocialId"].ToLower();
                mediaId = dict["SocialId"].ToLower() + "_";
                string pcfMediaId = string.Empty;
                string mediaCaseId = string.Empty;
                if (dict.ContainsKey("contactid") && !string.IsNullOrWhiteSpace(dict["contactid"]))
                {
                    // Kept as given without Guid parsing; it becomes the contact id reported back
                    // after an incident is created.
                    pcfMediaId = dict["contactid"];
                }
                if (nReqType == (int)CrmRequestTypes.RetrieveMultiple)
                {
                    // The field name is the hss_ prefix built from SocialId and the searched value
                    // is SocialType, so the argument order matters.
                    string retval = RetrieveSocialRecords(mediaFieldPrefix, strSocialHandler, svc);
                    if (string.IsNullOrWhiteSpace(retval) == false)
                    {
                        // For "hss_scoutbounddm_<guid>" the split at the last '_' keeps the
                        // underscore inside the entity name, because a Guid string holds hyphens,
                        // not underscores.
                        mediaPrefix = retval.Substring(0, retval.LastIndexOf('_'));
                        mediaContactId = retval.Substring(retval.LastIndexOf('_') + 1);
                        if (mediaPrefix == "contact")
                        {
                            string mediaRecordId = "";
                            // scmediaid is required only once a contact has matched.
                            if (!dict.ContainsKey("scmediaid") || string.IsNullOrWhiteSpace(dict["scmediaid"]))
                            {
                                throw new DrariVanException("Invalid input parameter - scmediaid");
                            }
                            mediaRecordId = dict["scmediaid"];
                            string caseSocialType = "title";
                            string caseRet =RetrieveSocialCase(caseSocialType, mediaRecordId, svc);
                            if (string.IsNullOrWhiteSpace(caseRet) == false)
                                mediaCaseId = caseRet;
                        }
                    }
                    // When nothing matched, both prefix and id are empty, which sends
                    // GetActionRule to its last branch.
                    execReturnVal = GetActionRule(mediaPrefix, mediaContactId, mediaCaseId);
                }
                else if(nReqType == (int)CrmRequestTypes.Create)
                {
                    if (dict.ContainsKey("EntityName") == false || string.IsNullOrWhiteSpace(dict["EntityName"]))
                    {
                        throw new DrariVanException("Invalid input parameter - EntityName");
                    }
                    mediaPrefix = dict["EntityName"];
                    // The new case id becomes the case and the prefix is set to contact, so the
                    // rules show the contact branch with "Link To Case"; without a contactid the
                    // id is empty and the last branch applies instead.
                    if (mediaPrefix == "incident")
                    {
                        mediaCaseId = CreateCaseRecord(dict, svc);
                        mediaPrefix = "contact";
                        mediaContactId = pcfMediaId;
                    }
                    else
                    {
                        // mediaId goes in as the media prefix; an EntityName of "contact" or
                        // "hss_scoutbounddm" then selects the matching branch of GetActionRule
                        // with the new record's id.
                        mediaContactId = CreateEntityRecord(mediaId, dict, mediaPrefix, mediaFieldPrefix, svc);
                    }
                    execReturnVal = GetActionRule(mediaPrefix, mediaContactId, mediaCaseId);
                }
                if (!string.IsNullOrEmpty(execReturnVal))
                    this.m_state = RetrievePublisherState.success;
                else
                    throw new DrariVanException("Unable to retrieve any content at this time.");
            }
      catch (DrariVanException e)
      {
        // Both handlers rethrow, so DrariVanException messages and other errors reach the caller
        // unchanged.
        throw e;
      }
      catch (Exception e)
      {
        throw e;
      }

      return execReturnVal;
    }

    /// <summary>
    /// Builds the column name "hss_" plus the entity name, e.g. "hss_contact", which names the
    /// hss_scmapping column holding the target attribute; throws when no mapping row applies to the
    /// request, otherwise returns the new record's Guid as a string.
    /// </summary>
    public string CreateEntityRecord(string mediaPrefix, Dictionary<string, string> dctParams, string entityLogicalName, string socialFieldName, IOrganizationService service)
    {
      string retVal = string.Empty;
      string strEntityName = "hss_" + entityLogicalName.ToLower();
      List<MappingData> lstEntityAttr = RetrieveEntityAttributes(strEntityName, mediaPrefix, dctParams, service);
      if (lstEntityAttr.Count == 0)
        throw new DrariVanException ("Unable to retrieve custom attributes from the media entity");
      try
      {
        Entity entity = new Entity();
        entity.LogicalName = entityLogicalName;
        foreach (MappingData item in lstEntityAttr)
        {
          // Values are set as strings; if two mapping rows name the same attribute, the later one
          // wins.
          entity[item.attributeName] = item.value;
        }
        retVal = service.Create(entity).ToString();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return retVal;
    }

    /// <summary>
    /// Creates an incident from the request and returns its Guid as a string; each field is set
    /// only when its parameter is present and not blank.
    /// </summary>
    public string CreateCaseRecord(Dictionary<string, string> dctParams, IOrganizationService service)
    {
      string retVal = string.Empty;
      try
      {
        Entity entInc = new Entity();
        entInc.LogicalName = "incident";
        var _pcfContactId = dctParams.ContainsKey("contactid") && !string.IsNullOrWhiteSpace(dctParams["contactid"]) ? dctParams["contactid"] : null;
        Guid _guidPCFId;
        // customerid is linked only when contactid parses as a Guid; any other value leaves the
        // case without a customer.
        if (_pcfContactId != null && Guid.TryParse(_pcfContactId, out _guidPCFId))
        {
          entInc["customerid"] = new EntityReference()
          {
            LogicalName = "contact",
            Id = _guidPCFId
          };
        }
        if (dctParams.ContainsKey("scmediaid") && !string.IsNullOrWhiteSpace(dctParams["scmediaid"]))
        {
            // scmediaid becomes the case title, the field RetrieveSocialCase later matches on.
            entInc["title"] = dctParams["scmediaid"];
        }
        if (dctParams.ContainsKey("description") && !string.IsNullOrWhiteSpace(dctParams["description"]))
        {
            entInc["description"] = dctParams["description"];
        }
        retVal = service.Create(entInc).ToString();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return retVal;
    }

    /// <summary>
    /// Searches contact before hss_scoutbounddm, so a contact match wins when both hold the value;
    /// returns "entityname_guid" or an empty string when neither matches.
    /// </summary>
    public string RetrieveSocialRecords(string socialHandler, string handlerValue, IOrganizationService service)
    {
      string[] entityNames = new string[2] { "contact", "hss_scoutbounddm" };
      EntityCollection entColl = null;
      string retVal = string.Empty;
      try
      {
        foreach (var entityName in entityNames)
        {
          entColl = RetrieveSocialEntity(entityName, socialHandler, handlerValue, service);
          if (entColl != null && entColl.Entities != null && entColl.Entities.Count > 0)
          {
            // Only the first entity is used even when several records match.
            retVal = entityName + "_" + entColl.Entities[0].Id.ToString();
            break;
          }
        }
      }
      catch (Exception ex)
      {
        // Query errors are thrown with the social handler in the message.
        throw new DrariVanException("Error Retrieving the Social Entity record with " + socialHandler + " :" + ex.Message);
      }
      return retVal;
    }

    /// <summary>
    /// Looks only in incident and returns the bare Guid string of the first match, or an empty
    /// string when none matches.
    /// </summary>
    public string RetrieveSocialCase(string socialHandler, string handlerValue, IOrganizationService service)
    {
      string[] entityNames = new string[1] { "incident"};
      EntityCollection entColl = null;
      string retVal = string.Empty;
      try
      {
        foreach (var entityName in entityNames)
        {
          entColl = RetrieveSocialEntity(entityName, socialHandler, handlerValue, service);
          if (entColl != null && entColl.Entities != null && entColl.Entities.Count > 0)
          {
            retVal =  entColl.Entities[0].Id.ToString();
            break;
          }
        }
      }
      catch (Exception ex)
      {
        throw new DrariVanException("Error Retrieving the Social Entity record with " + socialHandler + " :" + ex.Message);
      }
      return retVal;
    }

    /// <summary>
    /// Runs a single Equal condition inside an And filter; the empty ColumnSet returns no attribute
    /// values, only the record ids the callers read.
    /// </summary>
    private EntityCollection RetrieveSocialEntity(string strEntityName, string strHandler, string strHandlerValue, IOrganizationService service)
    {
      try
      {
        FilterExpression filterByHandler = new FilterExpression();
        filterByHandler.FilterOperator = LogicalOperator.And;
        ConditionExpression conditionByHandler = new ConditionExpression();
        conditionByHandler.AttributeName = strHandler;
        conditionByHandler.Operator = ConditionOperator.Equal;
        conditionByHandler.Values.Add(strHandlerValue);
        filterByHandler.Conditions.Add(conditionByHandler);
        QueryExpression queryByHandler = new QueryExpression(strEntityName);
        queryByHandler.ColumnSet = new ColumnSet();
        queryByHandler.Criteria.AddFilter(filterByHandler);
        return service.RetrieveMultiple(queryByHandler);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// For prefix "twitter_", a mapping row with option value 363980002 maps back to
    /// "twitter_handler", then to request key "handler"; if the request has "handler" and the row
    /// has a hss_contact value, that value becomes the attribute name and the request value its
    /// content.
    /// </summary>
    private List<MappingData> RetrieveEntityAttributes(string strEntityName, string mediaPrefix, Dictionary<string, string> dctParams, IOrganizationService service)
    {
      List<MappingData> lstReturn = new List<MappingData>();
      EntityCollection entColl = RetrieveAttributes(mediaPrefix, service);
      foreach (Entity entity in entColl.Entities)
      {
        if (entity.Attributes.Contains("attributetypename") && null != entity.Attributes["attributetypename"])
        {
          var optSetVal = entity.GetAttributeValue<OptionSetValue>("attributetypename").Value;
          var mediaFieldName = Enum.GetName(typeof(MediaFields), optSetVal);
          // Replace removes the prefix, so the remaining name must match a request key exactly,
          // with the same case.
          var requestKey = mediaFieldName.Replace(mediaPrefix, "");
          if (dctParams.ContainsKey(requestKey))
          {
            // A row that lacks a value in the column named after the target entity is skipped.
            if (entity.Attributes.Contains(strEntityName) && null != entity.Attributes[strEntityName])
            {
              lstReturn.Add(new MappingData()
              {
                attributeName = entity.Attributes[strEntityName].ToString(),
                value = dctParams[requestKey]
              });
            }
          }
          
        }
      }
      return lstReturn;
    }
    /// <summary>
    /// Returns the hss_scmapping rows whose attributetypename is one of the option values for the
    /// given media prefix; only the three prefixes in the switch produce any names.
    /// </summary>
    private EntityCollection RetrieveAttributes (string mediaPrefix, IOrganizationService service)
    {
      try
      {
        string[] strFieldNames = new string[0];
        switch (mediaPrefix)
        {
          case "linkedin_":
            strFieldNames = new string[] { mediaPrefix + "firstname", mediaPrefix + "lastname", mediaPrefix + "location", mediaPrefix + "handler", mediaPrefix + "jobtitle", mediaPrefix + "country", mediaPrefix + "title" };
            break;
          case "twitter_":
            strFieldNames = new string[] { mediaPrefix + "name", mediaPrefix + "description", mediaPrefix + "handler", mediaPrefix + "location", mediaPrefix + "url" };
            break;
          case "facebook_":
            strFieldNames = new string[] { mediaPrefix + "handler", mediaPrefix + "name", mediaPrefix + "link", mediaPrefix + "about", mediaPrefix + "profilepicture"};
            break;
          default:
            break;
        }
        QueryExpression mappingQuery = new QueryExpression("hss_scmapping");
        // All columns are fetched because the column holding the target attribute name varies with
        // the entity being created.
        mappingQuery.ColumnSet = new ColumnSet(true);
        mappingQuery.Criteria = new FilterExpression();
        // Enum.Parse turns each name into its option value, e.g. twitter_name into 363980000,
        // boxed as object for the In condition.
        mappingQuery.Criteria.AddCondition("attributetypename", ConditionOperator.In, strFieldNames.Select(name => (object)(int)Enum.Parse(typeof(MediaFields), name)).ToArray());
        return service.RetrieveMultiple(mappingQuery);
      }
      catch (Exception ex)
      {
        throw ex; 
      }
    }

    /// <summary>
    /// Builds exactly three rules, for contact post, social profile and case, in that order, and
    /// serializes them to JSON; which one is marked existing, disabled or hidden depends on the
    /// matched entity and whether a case id is known.
    /// </summary>
    private string GetActionRule(string mediaPrefix, string mediaContactId, string mediaCaseId)
    {
      List<ActionRules> lstActionRules = new List<ActionRules>();
      string retVal = string.Empty;

      if (!string.IsNullOrWhiteSpace(mediaContactId) && mediaPrefix == "contact")
      {
        // A matched contact is marked as existing and its post action is enabled, while the
        // profile action is hidden and disabled.
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "contact",
          EntityId = mediaContactId,
          ActionText = "Create New Post",
          Disabled = "",
          IsAlreadyExist = true,
          Visible = true
        });
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "hss_scoutbounddm",
          EntityId = "",
          ActionText = "Create Social Profile",
          Disabled = "disabled",
          IsAlreadyExist = false,
          Visible = false
        });
        // With a known case the third rule links to that case id; otherwise it offers to create a
        // case, carrying the contact id.
        if (!string.IsNullOrWhiteSpace(mediaCaseId))
        {
          lstActionRules.Add(new ActionRules()
          {
            EntityName = "incident",
            EntityId = mediaCaseId,
            ActionText = "Link To Case",
            Disabled = "",
            IsAlreadyExist = false,
            Visible = true
          });
        }
        else
        {
          lstActionRules.Add(new ActionRules()
          {
            EntityName = "incident",
            EntityId = mediaContactId,
            ActionText = "Create Case Record",
            Disabled = "",
            IsAlreadyExist = false,
            Visible = true
          });
        }
      }
      else if (!string.IsNullOrWhiteSpace(mediaContactId) && mediaPrefix == "hss_scoutbounddm")
      {
        // A matched hss_scoutbounddm record is marked as existing, while the post and case actions
        // are hidden.
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "contact",
          EntityId = "",
          ActionText = "Create New Post",
          Disabled = "disabled",
          IsAlreadyExist = false,
          Visible = false
        });
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "hss_scoutbounddm",
          EntityId = mediaContactId,
          ActionText = "Create Social Profile",
          Disabled = "",
          IsAlreadyExist = true,
          Visible = true
        });
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "incident",
          EntityId = "",
          ActionText = "Create Case Record",
          Disabled = "",
          IsAlreadyExist = false,
          Visible = false
        });
      }
      else
      {        
        // Reached when nothing matched, the prefix is unrecognized or the id is empty; post and
        // profile are offered and the case action is hidden and disabled.
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "contact",
          EntityId = mediaContactId,
          ActionText = "Create New Post",
          Disabled = "",
          IsAlreadyExist = false,
          Visible = true
        });
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "hss_scoutbounddm",
          EntityId = mediaContactId,
          ActionText = "Create Social Profile",
          Disabled = "",
          IsAlreadyExist = false,
          Visible = true
        });
        lstActionRules.Add(new ActionRules()
        {
          EntityName = "incident",
          EntityId = mediaContactId,
          ActionText = "Create Case Record",
          Disabled = "disabled",
          IsAlreadyExist = false,
          Visible = false
        });
      }
      retVal = this.WriteFromObject <List<ActionRules>>(lstActionRules);
      return retVal;
    }
    /// <summary>
    /// Serializes with the DataContract JSON serializer into memory and decodes the bytes as UTF-8.
    /// </summary>
    private string WriteFromObject<T>(T obj)
    {
      var ser = new DataContractJsonSerializer(typeof(T));
      var ms = new MemoryStream();
      ser.WriteObject(ms, obj);
      var retVal = Encoding.UTF8.GetString(ms.ToArray());
      ms.Close();
      return retVal;
    }

    /// <summary>
    /// Parses UTF-8 JSON back into T with the same serializer, the inverse of WriteFromObject.
    /// </summary>
    private T ReadToObject<T>(string json)
    {
      var deserializer = new DataContractJsonSerializer(typeof(T));
      var ms_input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
      return (T)deserializer.ReadObject(ms_input);
    }

    /// <summary>
    /// Values match the numbers accepted in the RequestType parameter.
    /// </summary>
    protected enum CrmRequestTypes
    {
      Retrieve = 1,
      RetrieveMultiple = 2,
      Create = 3
    };
    protected enum RetrievePublisherState
    { ready, success, error };

    /// <summary>
    /// Values are compared with the attributetypename option set on hss_scmapping rows; each name
    /// is a media prefix plus the request key it reads.
    /// </summary>
    protected enum MediaFields
    {
      twitter_name = 363980000,
      twitter_description = 363980001,
      twitter_handler = 363980002,
      twitter_location = 363980003,
      twitter_url = 363980004,
      linkedin_firstname = 363980005,
      linkedin_lastname = 363980006,
      linkedin_location = 363980007,
      linkedin_handler = 363980008,
      linkedin_jobtitle = 363980009,
      linkedin_country = 363980010,
      linkedin_title = 363980011,
      facebook_handler = 363980012,
      facebook_name = 363980013,
      facebook_link = 363980014,
      facebook_about = 363980015,
      facebook_profilepicture = 363980016
    }
  }
}
