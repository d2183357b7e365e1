/*
 * Builds the list of map territories visible to the calling user in the current organization.
 * GetMapTerritories runs three queries in a fixed order: territories the user created, territories
 * reached through the user's principal access rows, and territories reached through a nested
 * system user join. The results are merged into one dictionary keyed by territory id. Each row
 * becomes a MapTerritory through the private constructor, which derives CanDelete from an aliased
 * access mask when the query joined one. Later queries never replace an entry; they can only raise
 * CanDelete to true.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    [DataContract]
    public class MapTerritory
    {
        MapTerritory() { }

        /// <summary>
        /// Attributes missing from the row leave their properties null. The aliased
        /// "access.accessrightsmask" column exists only in rows from the two joined queries, so
        /// rows from the user query get CanDelete false here.
        /// </summary>
        MapTerritory(Entity entTerr)
        {
            Id = entTerr.Id;
            if (entTerr.Contains("name"))
            {
                Name = entTerr.GetAttributeValue<string>("name");
            }
            if (entTerr.Contains("poc_color"))
            {
                Color = entTerr.GetAttributeValue<string>("poc_color");
            }
            if (entTerr.Contains("poc_zipcodes"))
            {
                Zipcodes = entTerr.GetAttributeValue<string>("poc_zipcodes");
            }
            if (entTerr.Contains("access.accessrightsmask"))
            {
                Microsoft.Xrm.Sdk.AliasedValue alCanDel = entTerr.GetAttributeValue<Microsoft.Xrm.Sdk.AliasedValue>("access.accessrightsmask");
                // CanDelete is true when the mask shares any bit with AccessRights.DELETE.
                CanDelete = ((((int)(alCanDel.Value))
                            & AccessRights.DELETE) != 0);
            }
        }

        /// <summary>
        /// Columns of the territory itself; the access mask is requested separately through each
        /// link entity's own column set.
        /// </summary>
        protected static readonly string[] territory_cols = new string[] { "poc_mapterritoryid", "name", "poc_zipcodes", "poc_color" };

        #region public properties
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Zipcodes { get; set; }

        [DataMember]
        public string Color { get; set; }

        [DataMember]
        public bool CanDelete { get; set; }
        #endregion

        internal static System.Collections.Generic.List<MapTerritory> GetMapTerritories(Microsoft.Xrm.Sdk.IOrganizationService svc)
        {

            System.Collections.Generic.Dictionary<Guid, MapTerritory> dict = new System.Collections.Generic.Dictionary<Guid, MapTerritory>();

            // The order matters. The user query uses Add without a key check, so it must run while
            // the dictionary is still empty. The two later queries rely on the entries already
            // present to decide between adding an entry and upgrading its CanDelete.
            GetUserTerritories(svc, dict);
            GetTeamTerritories(svc, dict);
            GetOrgTerritories(svc, dict);

            System.Collections.Generic.List<MapTerritory> listTerritories = new System.Collections.Generic.List<MapTerritory>();
            // Values are copied out in dictionary enumeration order, which is not a defined order;
            // no sort is applied here.
            foreach(MapTerritory mt in dict.Values)
            {
                listTerritories.Add(mt);
            }
            return listTerritories;
        }

        private static void GetUserTerritories(Microsoft.Xrm.Sdk.IOrganizationService svc, System.Collections.Generic.Dictionary<Guid, MapTerritory> dictTerr)
        {
            QueryExpression qryTerr = new QueryExpression("poc_mapterritory");
            qryTerr.ColumnSet = new ColumnSet(territory_cols);
            FilterExpression fltAllUsers = new FilterExpression(LogicalOperator.And);
            // Each of the three queries calls WhoAmI for the organization id, so a full load makes
            // three WhoAmI round trips as well as three RetrieveMultiple calls.
            fltAllUsers.AddCondition(new ConditionExpression("poc_organization", ConditionOperator.Equal, ((WhoAmIResponse)svc.Execute(new WhoAmIRequest())).OrganizationId));
            fltAllUsers.AddCondition(new ConditionExpression("createdby", ConditionOperator.EqualUserId));
            qryTerr.Criteria = fltAllUsers;

            EntityCollection entsAllUserTerrs = svc.RetrieveMultiple(qryTerr);

            foreach (Entity entTerr in entsAllUserTerrs.Entities)
            {
                MapTerritory mt = new MapTerritory(entTerr);
                // These rows carry no access column, so CanDelete is set to true explicitly for
                // territories the caller created.
                mt.CanDelete = true;
                dictTerr.Add(mt.Id, mt);
            }
        }

        private static void GetTeamTerritories(Microsoft.Xrm.Sdk.IOrganizationService svc, System.Collections.Generic.Dictionary<Guid, MapTerritory> dictTerr)
        {
            QueryExpression qryTerr = new QueryExpression("poc_mapterritory");
            qryTerr.ColumnSet = new ColumnSet(territory_cols);
            FilterExpression fltAllTeams = new FilterExpression(LogicalOperator.And);
            fltAllTeams.AddCondition(new ConditionExpression("poc_organization", ConditionOperator.Equal, ((WhoAmIResponse)svc.Execute(new WhoAmIRequest())).OrganizationId));
            qryTerr.Criteria = fltAllTeams;

            // add link-entity systemuserprincipals
            LinkEntity lkLinkMyAccess = new LinkEntity("poc_mapterritory", "systemuserprincipals", "poc_mapterritoryid", "objectid", JoinOperator.Inner);
            lkLinkMyAccess.EntityAlias = "access";
            lkLinkMyAccess.Columns = new ColumnSet(new string[] { "accessrightsmask" });
            // The inner join keeps only territories that have a principal access row for the
            // calling user, and it projects that row's mask under the alias "access".
            lkLinkMyAccess.LinkCriteria.AddCondition(new ConditionExpression("systemuserid", ConditionOperator.EqualUserId));
            // accessrightsmask > 0 keeps only principal rows that carry a positive access value.
            lkLinkMyAccess.LinkCriteria.AddCondition(new ConditionExpression("accessrightsmask", ConditionOperator.GreaterThan, 0));
            qryTerr.LinkEntities.Add(lkLinkMyAccess);

            EntityCollection entsAllTeamTerrs = svc.RetrieveMultiple(qryTerr);

            foreach (Entity entTerr in entsAllTeamTerrs.Entities)
            {
                MapTerritory mt = new MapTerritory(entTerr);

                // The join can return one row per matching access row, so the same territory may
                // appear more than once. A repeated territory, or one already added by the user
                // query, gains CanDelete only when this row's mask has the DELETE bit, and it
                // never loses it. For example, territory A is added with CanDelete false; a second
                // row for A whose mask includes DELETE then sets it to true.
                if (!dictTerr.ContainsKey(mt.Id))
                {
                    dictTerr.Add(mt.Id, mt);
                }
                else
                {
                    AliasedValue alCanDel = entTerr.GetAttributeValue<AliasedValue>("access.accessrightsmask");
                    if (0 != ((int)alCanDel.Value & AccessRights.DELETE))
                    {
                        dictTerr[mt.Id].CanDelete = true;
                    }
                }
            }
        }

        private static void GetOrgTerritories(Microsoft.Xrm.Sdk.IOrganizationService svc, System.Collections.Generic.Dictionary<Guid, MapTerritory> dictTerr)
        {
            QueryExpression qryTerr = new QueryExpression("poc_mapterritory");
            qryTerr.ColumnSet = new ColumnSet(territory_cols);
            FilterExpression fltAllTeams = new FilterExpression(LogicalOperator.And);
            fltAllTeams.AddCondition(new ConditionExpression("poc_organization", ConditionOperator.Equal, ((WhoAmIResponse)svc.Execute(new WhoAmIRequest())).OrganizationId));
            qryTerr.Criteria = fltAllTeams;

            // add link-entity systemuserprincipals
            LinkEntity lkLinkMyAccess = new LinkEntity("poc_mapterritory", "systemuserprincipals", "poc_mapterritoryid", "objectid", JoinOperator.Inner);
            lkLinkMyAccess.EntityAlias = "access";
            lkLinkMyAccess.Columns = new ColumnSet(new string[] { "accessrightsmask" });
            lkLinkMyAccess.LinkCriteria.AddCondition(new ConditionExpression("accessrightsmask", ConditionOperator.GreaterThan, 0));
            qryTerr.LinkEntities.Add(lkLinkMyAccess);

            // add link-entity systemuser
            LinkEntity lkLinkSystemUser = new LinkEntity("systemuserprincipals", "systemuser", "systemuserid", "systemuserid", JoinOperator.Inner);
            // The nested inner join ties each access row's systemuserid to a systemuser record and
            // keeps only records whose ownerid equals the calling user. Unlike the team query,
            // there is no filter on systemuserid itself.
            lkLinkSystemUser.LinkCriteria.AddCondition(new ConditionExpression("ownerid", ConditionOperator.EqualUserId));

            lkLinkMyAccess.LinkEntities.Add(lkLinkSystemUser);

            EntityCollection entsAllTeamTerrs = svc.RetrieveMultiple(qryTerr);

            foreach (Entity entTerr in entsAllTeamTerrs.Entities)
            {
                MapTerritory mt = new MapTerritory(entTerr);

                // Merging follows the same rule as the team query: new ids are added with
                // CanDelete taken from their mask, and existing ones can only be upgraded.
                if (!dictTerr.ContainsKey(mt.Id))
                {
                    dictTerr.Add(mt.Id, mt);
                }
                else
                {
                    AliasedValue alCanDel = entTerr.GetAttributeValue<AliasedValue>("access.accessrightsmask");
                    if (0 != ((int)alCanDel.Value & AccessRights.DELETE))
                    {
                        dictTerr[mt.Id].CanDelete = true;
                    }
                }
            }
        }
    }
}
