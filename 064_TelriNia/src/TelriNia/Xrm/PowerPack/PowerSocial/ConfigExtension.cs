/*
 * Prepares social-profile configuration records through the organization service when Execute
 * runs. Execute calls four steps in a fixed order: it trims duplicate PPS metadata rows, makes
 * sure an msdyn_metadata row exists for each of the ten Twitter and Facebook codes, deletes
 * profile types whose names begin with PPS, and then creates a TelriNia profile type if none
 * exists, returning its id as JSON. The only state passed between methods is a code-to-label
 * dictionary inside the mapping step. Every other step reads and writes records directly through
 * the service it is given.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace TelriNia.Xrm.PowerPack.PowerSocial
{
    /// <summary>
    /// Holds no fields, so each Execute call works only from the service passed in and keeps
    /// nothing between calls.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// Option values written to msdyn_socialprofiletype on msdyn_metadata. Enum.GetValues in
        /// UpdateAttrForMediaMapping walks every member, so a new member gets a row created for it.
        /// GetLabelNameBasedOnCode also needs a matching case, or that row is saved with an empty
        /// name.
        /// </summary>
        private enum MediaCode
        {
            TWITTER_NAME = 363980000,
            TWITTER_DESCRIPTION = 363980001,
            TWITTER_HANDLER = 363980002,
            TWITTER_LOCATION = 363980003,
            TWITTER_URL = 363980004,
            FACEBOOK_HANDLER = 363980012,
            FACEBOOK_NAME = 363980013,
            FACEBOOK_LINK = 363980014,
            FACEBOOK_ABOUT = 363980015,
            FACEBOOK_PROFILEPICTURE = 363980016
        }

        public ConfigExtension() : base()
        {
        
        }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // The later steps depend on the earlier ones finishing. An exception from any service
            // call stops every step after it, and only the publisher step's string reaches the
            // caller.
            deleteExistingColumns(svc);
            UpdateAttrForMediaMapping(svc);
            deleteExistingCategories(svc);
            return createPublisher(svc);
        }


        private void deleteExistingColumns(IOrganizationService service)
        {
            QueryExpression qryCheckMetadata = new QueryExpression("msdyn_metadata");
            qryCheckMetadata.ColumnSet.AddColumns(new string[] { "msdyn_metadataid", "msdyn_name", "msdyn_schemaname", "createdon", "modifiedon" });
            qryCheckMetadata.Criteria = new FilterExpression();
            // Like treats the percent signs as wildcards, so any schema name containing the text
            // matches.
            qryCheckMetadata.Criteria.AddCondition("msdyn_schemaname", ConditionOperator.Like, new object[] { "%PPS%" });
            qryCheckMetadata.Orders.Add(new OrderExpression("createdon", OrderType.Ascending));
            EntityCollection retrievedMetadata = service.RetrieveMultiple(qryCheckMetadata);
            // The results are sorted ascending by createdon, so index 0 is the oldest. It is
            // deleted only when exactly two rows match; one match, or three or more, leaves
            // everything in place.
            if (retrievedMetadata != null && retrievedMetadata.Entities != null && retrievedMetadata.Entities.Count == 2)
            {
                Entity retMetadata = retrievedMetadata.Entities[0];
                service.Delete("msdyn_metadata", retMetadata.Id);
            }
        }

        private void deleteExistingCategories(IOrganizationService service)
        {
            //Delete Social Profile Type
            QueryExpression qryProfileTypes = new QueryExpression("msdyn_socialprofiletype");
            qryProfileTypes.ColumnSet.AddColumns(new string[] { "msdyn_name" });
            qryProfileTypes.Criteria = new FilterExpression();
            qryProfileTypes.Criteria.FilterOperator = LogicalOperator.And;
            // BeginsWith adds a trailing wildcard, and the percent sign in the value is a
            // wildcard too, as in the database's LIKE.
            qryProfileTypes.Criteria.AddCondition("msdyn_name", ConditionOperator.BeginsWith, new object[] { "PPS%" });
            EntityCollection retrievedProfileTypes = service.RetrieveMultiple(qryProfileTypes);
            if (retrievedProfileTypes != null && retrievedProfileTypes.Entities != null && retrievedProfileTypes.Entities.Count > 0)
            {
                // Each match is deleted in its own request, so a failure part way through leaves
                // the earlier deletions done.
                foreach (Entity retProfileType in retrievedProfileTypes.Entities)
                {
                    service.Delete("msdyn_socialprofiletype", retProfileType.Id);
                }
            }
        }

        private void UpdateAttrForMediaMapping(IOrganizationService service)
        {
            Dictionary<int, string> retDictionary = new Dictionary<int, string>();
            string strFetchXml = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'><entity name='msdyn_socialprofiletype'><attribute name='msdyn_name' /><attribute name='msdyn_socialprofiletypeid' /><attribute name='msdyn_socialprofiletype' />" +
                                "<attribute name='createdon' /><attribute name='solutionid' /><attribute name='resourcename' /><attribute name='displayname' /><attribute name='iconsmallname' /><attribute name='iconmediumname' />"
                                + "<attribute name='iconlargename' /><attribute name='importsequencenumber' /><attribute name='overwritetime' /><attribute name='versionnumber' /><filter type='and'><condition attribute='solutionid' operator='eq' value='fd140aaf-4df4-11dd-bd17-0019b9312238' />"
                                + "</filter></entity></fetch>"
                                ;
            // The fetch selects profile types tied to one fixed solution id. Of the many
            // attributes requested, only msdyn_socialprofiletype and msdyn_name are read below.
            EntityCollection responseEntityCollection = service.RetrieveMultiple(new FetchExpression(strFetchXml));
            if (responseEntityCollection != null && responseEntityCollection.Entities.Count > 0)
            {
                foreach (Entity entity in responseEntityCollection.Entities)
                {
                    // When msdyn_socialprofiletype is absent from a row, the code falls back
                    // to 0 and the row is skipped.
                    int mediaCode = entity.Attributes.Contains("msdyn_socialprofiletype") ? ((OptionSetValue)entity["msdyn_socialprofiletype"]).Value : 0;
                    string label = entity.Attributes.Contains("msdyn_name") ? entity["msdyn_name"].ToString() : "";
                    // Dictionary.Add throws ArgumentException if two rows carry the same option
                    // value. That aborts Execute before the category deletion and publisher steps
                    // run.
                    if (mediaCode > 0)
                        retDictionary.Add(mediaCode, label);
                }

                if (retDictionary.Count > 0)
                {
                    // Only keys are removed from the in-memory dictionary here; no record in the
                    // organization is changed.
                    DeactivateMetadata(retDictionary);

                    foreach (MediaCode code in Enum.GetValues(typeof(MediaCode)))
                    {
                        int mediaCode = (int)code;
                        // If METADATA EXIST ONLY UPDATE LABELS
                        // ELSE CREATE METADATA
                        if (!retDictionary.ContainsKey(mediaCode))
                        {
                            // The same label goes into both msdyn_name and msdyn_schemaname.
                            string labelName = GetLabelNameBasedOnCode(mediaCode);
                            Entity metadata = new Entity("msdyn_metadata");
                            metadata["msdyn_name"] = labelName;
                            metadata["msdyn_schemaname"] = labelName;
                            metadata["msdyn_socialprofiletype"] = new OptionSetValue(mediaCode);
                            service.Create(metadata);
                        }
                    }
                }
            }
            else
            {
                // Reached when the fetch returns nothing. In that case all ten default rows from
                // GetMetadata are created, with no per-code check.
                CreatePublisherAttrForMediaMapping(service);
            }
        }

        /// <summary>
        /// Mutates the caller's dictionary in place. Only the seven listed keys are removed, and
        /// codes outside that list stay.
        /// </summary>
        private void DeactivateMetadata(Dictionary<int, string> InMetadataDictionary)
        {
            // Here are the Supported Media code 
            List<int> supportedMediaCodes = new List<int> { 363980005, 363980006, 363980007, 363980008, 363980009, 363980010, 363980011 };
            foreach (int code in supportedMediaCodes)
            {
                // remove the existing supported media codes from existing metadata in CRM
                if (InMetadataDictionary.ContainsKey(code))
                {
                    InMetadataDictionary.Remove(code);
                }
            }
        }

        /// <summary>
        /// Several codes share a label: both name codes give "Name", TWITTER_DESCRIPTION and
        /// FACEBOOK_ABOUT give "Description", and TWITTER_URL, FACEBOOK_LINK and
        /// FACEBOOK_PROFILEPICTURE give "URL". Any other code returns an empty string.
        /// </summary>
        string GetLabelNameBasedOnCode(int mediaCode)
        {

            string labelName = "";
            switch (mediaCode)
            {
                case (int)MediaCode.TWITTER_NAME: labelName = "Name"; break;
                case (int)MediaCode.TWITTER_DESCRIPTION: labelName = "Description"; break;
                case (int)MediaCode.TWITTER_HANDLER: labelName = "Twitter Handle"; break;
                case (int)MediaCode.TWITTER_LOCATION: labelName = "Twitter Location"; break;
                case (int)MediaCode.TWITTER_URL: labelName = "URL"; break;
                case (int)MediaCode.FACEBOOK_NAME: labelName = "Name"; break;
                case (int)MediaCode.FACEBOOK_ABOUT: labelName = "Description"; break;
                case (int)MediaCode.FACEBOOK_HANDLER: labelName = "Facebook Handle"; break;
                case (int)MediaCode.FACEBOOK_LINK: labelName = "URL"; break;
                case (int)MediaCode.FACEBOOK_PROFILEPICTURE: labelName = "URL"; break;
                default: break;
            }
            return labelName;
        }

        /// <summary>
        /// Creates each entity in its own request and checks nothing for existing rows. Its caller
        /// reaches it only when the fetch found no rows.
        /// </summary>
        private void CreatePublisherAttrForMediaMapping(IOrganizationService service)
        {
            // If Metadata length is Zero, create New Mapping
            EntityCollection ec = GetMetadata(service);

            foreach (Entity e in ec.Entities)
            {
                service.Create(e);
            }
        }

        /// <summary>
        /// Builds an unsaved msdyn_metadata entity, for Twitter and Facebook codes alike.
        /// description goes into msdyn_schemaname.
        /// </summary>
        Entity makeMetadataEntity(int code, string label, string description)

        {

            // For example, makeMetadataEntity(363980002, "Twitter Handle", "Twitter Handle")
            // yields an entity with both text fields set to "Twitter Handle" and option value
            // 363980002.
            Entity entity = new Entity("msdyn_metadata");
            entity["msdyn_name"] = label;
            entity["msdyn_schemaname"] = description;
            entity["msdyn_socialprofiletype"] = new OptionSetValue(code);
            return entity;
        }

        /// <summary>
        /// Builds ten entities, one per MediaCode member, each with the same text in name and
        /// schema name. The labels match what GetLabelNameBasedOnCode returns for the same codes.
        /// </summary>
        private EntityCollection GetMetadata(IOrganizationService service)
        {
            EntityCollection retMetadataCollections = new EntityCollection();


            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.TWITTER_DESCRIPTION, "Description", "Description"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.TWITTER_HANDLER, "Twitter Handle", "Twitter Handle"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.TWITTER_LOCATION, "Twitter Location", "Twitter Location"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.TWITTER_NAME, "Name", "Name"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.TWITTER_URL, "URL", "URL"));

            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.FACEBOOK_NAME, "Name", "Name"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.FACEBOOK_HANDLER, "Facebook Handle", "Facebook Handle"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.FACEBOOK_LINK, "URL", "URL"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.FACEBOOK_ABOUT, "Description", "Description"));
            retMetadataCollections.Entities.Add(makeMetadataEntity((int)MediaCode.FACEBOOK_PROFILEPICTURE, "URL", "URL"));

            return retMetadataCollections;
        }


        #region  CreatePublisher for SocialProfileTypes

        /// <summary>
        /// Builds an msdyn_socialprofiletype entity with name and description set, without sending
        /// it to the service.
        /// </summary>
        private Entity makeSocialProfileEntity(string name, string description)
        {
            Entity entity = new Entity("msdyn_socialprofiletype");
            entity["msdyn_name"] = name;
            entity["msdyn_description"] = description;
            return entity;
        }

        string createPublisher(IOrganizationService service)
        {
            // Stays "{}" when a TelriNia profile type already exists or when the query returns a
            // null collection.
            string retVal = "{}";
            QueryExpression qryPublisher = new QueryExpression("msdyn_socialprofiletype");
            qryPublisher.ColumnSet.AddColumns(new string[] { "msdyn_name" });
            qryPublisher.Criteria = new FilterExpression();
            qryPublisher.Criteria.FilterOperator = LogicalOperator.And;
            qryPublisher.Criteria.AddCondition("msdyn_name", ConditionOperator.Equal, new object[] { "TelriNia" });
            EntityCollection ret = service.RetrieveMultiple(qryPublisher);
            // An exact-name match, so a type named "TelriNia 2" does not count as existing.
            if (ret != null && ret.Entities != null && ret.Entities.Count == 0)
            {
                Entity _entity = new Entity("msdyn_socialprofiletype");
                _entity["msdyn_name"] = "TelriNia";
                Guid retGid = service.Create(_entity);
                retVal = retGid.ToString();
                // Guid.ToString() gives the 36-character hyphenated lowercase form, so the result
                // looks like {"publisherId":"xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx"}. The id is not
                // escaped further, since that format contains no quote characters.
                retVal = "{\"publisherId\":\"" + retVal + "\"}";
            }
            return retVal;
        }

        void SetPublisher()
        {

        }

        int getPublisherCounter(IOrganizationService service)
        {
            // The 1 survives only when the response or its collection is null. A valid empty
            // result sets the counter to 0.
            int counter = 1;
            QueryExpression queryCountOfPublisher = new QueryExpression("publisher");
            // Counts every publisher with no filter, fetching one column per row. The count covers
            // only the rows this single RetrieveMultiple returns.
            queryCountOfPublisher.ColumnSet = new ColumnSet(new string[] { "customizationprefix" });
            EntityCollection retPublishers = service.RetrieveMultiple(queryCountOfPublisher);
            if (!(retPublishers == null || retPublishers.Entities == null))
            {
                counter = retPublishers.Entities.Count;
            }
            return counter;
        }

        int getSocialProfileTypeCounter(IOrganizationService service)
        {
            // As in getPublisherCounter, 1 is returned only for a null response; an empty result
            // gives 0.
            int counter = 1;
            QueryExpression queryCountOfProfileTypes = new QueryExpression("msdyn_socialprofiletype");
            queryCountOfProfileTypes.ColumnSet = new ColumnSet(new string[] { "msdyn_name" });
            queryCountOfProfileTypes.Criteria = new FilterExpression(LogicalOperator.And);
            // The three NotEqual conditions are joined with And, so only those exact names are
            // excluded. With Twitter, Facebook, Other and two PPS types stored, the count is 2.
            queryCountOfProfileTypes.Criteria.AddCondition(new ConditionExpression("msdyn_name", ConditionOperator.NotEqual, "Twitter"));
            queryCountOfProfileTypes.Criteria.AddCondition(new ConditionExpression("msdyn_name", ConditionOperator.NotEqual, "Facebook"));
            queryCountOfProfileTypes.Criteria.AddCondition(new ConditionExpression("msdyn_name", ConditionOperator.NotEqual, "Other"));
            EntityCollection retProfileTypes = service.RetrieveMultiple(queryCountOfProfileTypes);
            if (!(retProfileTypes == null || retProfileTypes.Entities == null))
            {
                counter = retProfileTypes.Entities.Count;
            }
            return counter;
        }
        #endregion

    }
}
