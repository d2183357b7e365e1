/*
 * Collects the active powr_filteredmylocation records the calling user can see and turns each into
 * a serializable MapLocation with a name, coordinates, zoom level and a delete flag.
 * GetMapLocations runs three queries in a fixed order: records the user owns, records shared
 * directly with the user, and records shared with a team the user belongs to. It merges them into
 * one dictionary keyed by record id, so each location appears once. Owned records get CanDelete
 * true. Shared ones take it from the delete bit of the sharing row's access mask, and a later
 * query can only turn the flag on, never off.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    #region Data

    [DataContract]
    public class MapLocation : IComparable<MapLocation>
    {
        #region Constructors

        private MapLocation()
        {
        }

        /// <summary>
        /// Copies each attribute only when the retrieved record contains it, so a missing column
        /// leaves its property at the default: null name, 0.0 coordinates and zoom, false
        /// CanDelete.
        /// </summary>
        private MapLocation(Entity powr_filteredmylocation)
        {
            this.Id = powr_filteredmylocation.Id;

            if (powr_filteredmylocation.Contains("powr_name"))
            {
                this.Name = powr_filteredmylocation.GetAttributeValue<string>("powr_name");
            }

            if (powr_filteredmylocation.Contains("powr_latitude"))
            {
                this.Latitude = powr_filteredmylocation.GetAttributeValue<double>("powr_latitude");
            }

            if (powr_filteredmylocation.Contains("powr_longitude"))
            {
                this.Longitude = powr_filteredmylocation.GetAttributeValue<double>("powr_longitude");
            }

            if (powr_filteredmylocation.Contains("powr_zoomlevel"))
            {
                this.ZoomLevel = powr_filteredmylocation.GetAttributeValue<double>("powr_zoomlevel");
            }

            if (powr_filteredmylocation.Contains("powr_latitude"))
            {
                this.Latitude = powr_filteredmylocation.GetAttributeValue<double>("powr_latitude");
            }

            // Present only on rows from the two sharing queries, whose POA link returns the mask
            // as an AliasedValue; the owned-records query has no link, so its rows leave CanDelete
            // false here.
            if (powr_filteredmylocation.Contains("POA.accessrightsmask"))
            {
                AliasedValue av = powr_filteredmylocation.GetAttributeValue<AliasedValue>("POA.accessrightsmask");
                this.CanDelete = (((int)av.Value & AccessRights.DELETE) != 0);
            }
        }

        #endregion

        /// <summary>
        /// Columns read by all three queries; the sharing queries add the POA mask through their
        /// link entity's own column set.
        /// </summary>
        protected static readonly string[] s_cols =
            new[] {"powr_filteredmylocationid", "powr_name", "powr_latitude", "powr_longitude", "powr_zoomlevel"};

        #region Properties

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double Latitude { get; set; }

        [DataMember]
        public double Longitude { get; set; }

        [DataMember]
        public double ZoomLevel { get; set; }

        [DataMember]
        public bool CanDelete { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Locations without a name sort after named ones and equal to each other; a null other, or
        /// an unnamed other when this one is named, sorts after this one.
        /// </summary>
        public int CompareTo(MapLocation mlOther)
        {
            // For example, a null name against "Depot" returns 1, null against null returns 0, and
            // "Depot" against a null name returns -1; two names use string.CompareTo, which is
            // culture-sensitive.
            if (this.Name == null)
			{
                return (mlOther != null && mlOther.Name == null) ? 0 : 1;
            }

            if (mlOther != null && mlOther.Name != null)
            {
                return this.Name.CompareTo(mlOther.Name);
            }

            return -1;
        }

        /// <summary>
        /// Call order matters: the owned query runs first on an empty dictionary and uses Add,
        /// while the two sharing queries check for existing ids and only raise CanDelete on them.
        /// </summary>
        public static List<MapLocation> GetMapLocations(IOrganizationService svc)
        {
            Dictionary<Guid, MapLocation> dctMapLocations = new Dictionary<Guid, MapLocation>();

            GetMapLocationsOwnedByUser(svc, dctMapLocations);
            GetMapLocationsSharedToUser(svc, dctMapLocations);
            GetMapLocationsSharedToUsersTeam(svc, dctMapLocations);

            List<MapLocation> lstLocations = new List<MapLocation>();

            // The list follows dictionary enumeration order and is not sorted here; callers can
            // sort it with CompareTo.
            foreach (MapLocation ml in dctMapLocations.Values)
            {
                lstLocations.Add(ml);
            }

            return lstLocations;
        }

        protected static void GetMapLocationsOwnedByUser(IOrganizationService svc, Dictionary<Guid, MapLocation> dctMapLocations)
        {
            // Matches active records (statecode 0) whose owner is the user the service runs as,
            // through EqualUserId.
            QueryExpression qe = new QueryExpression("powr_filteredmylocation")
            {
                ColumnSet = new ColumnSet(s_cols)
            };

            FilterExpression locationFilter = new FilterExpression(LogicalOperator.And);
            locationFilter.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, "0"));
            locationFilter.AddCondition(new ConditionExpression("ownerid", ConditionOperator.EqualUserId));

            qe.Criteria = locationFilter;

            EntityCollection ec = svc.RetrieveMultiple(qe);

            foreach (Entity entpowr_filteredmylocation in ec.Entities)
            {
                MapLocation ml = new MapLocation(entpowr_filteredmylocation);

                // Ownership grants delete, so the flag is forced on; the constructor left it false
                // because this query has no POA column.
                ml.CanDelete = true;

                // Add rather than the indexer works because the dictionary is still empty when
                // GetMapLocations calls this first, and this unjoined query returns each record id
                // once.
                dctMapLocations.Add(ml.Id, ml);
            }
        }

        protected static void GetMapLocationsSharedToUser(IOrganizationService svc,
            Dictionary<Guid, MapLocation> dctMapLocations)
        {
            QueryExpression qe = new QueryExpression("powr_filteredmylocation")
            {
                ColumnSet = new ColumnSet(s_cols)
            };

            FilterExpression locationFilter = new FilterExpression(LogicalOperator.And);
            locationFilter.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, "0"));

            qe.Criteria = locationFilter;

            // The inner join keeps only records with a sharing row whose principal is the current
            // user and whose mask is non-zero; the mask comes back under the alias POA.
            LinkEntity leLocationPrincipalObjectAccess = new LinkEntity(
                "powr_filteredmylocation",
                "principalobjectaccess",
                "powr_filteredmylocationid",
                "objectid",
                JoinOperator.Inner);
            leLocationPrincipalObjectAccess.EntityAlias = "POA";
            leLocationPrincipalObjectAccess.Columns = new ColumnSet("accessrightsmask");
            leLocationPrincipalObjectAccess.LinkCriteria.AddCondition(
                new ConditionExpression("principalid", ConditionOperator.EqualUserId));
            leLocationPrincipalObjectAccess.LinkCriteria.AddCondition(
                new ConditionExpression("accessrightsmask", ConditionOperator.NotEqual, 0));
            qe.LinkEntities.Add(leLocationPrincipalObjectAccess);

            EntityCollection ec = svc.RetrieveMultiple(qe);

            foreach (Entity entpowr_filteredmylocation in ec.Entities)
            {
                MapLocation ml = new MapLocation(entpowr_filteredmylocation);

                // A record that is already present is not replaced, whether it is owned or was
                // listed earlier through another sharing row; only its delete flag can change.
                if (!dctMapLocations.ContainsKey(ml.Id))
                {
                    dctMapLocations.Add(ml.Id, ml);
                }
                else
                {
                    // simply update CanDelete
                    AliasedValue ravPOA = entpowr_filteredmylocation.GetAttributeValue<AliasedValue>("POA.accessrightsmask");
                    // The flag is only ever set to true, so a delete right from any earlier source
                    // survives later rows that lack it.
                    if (((int) ravPOA.Value & AccessRights.DELETE) != 0)
                    {
                        dctMapLocations[ml.Id].CanDelete = true;
                    }
                }
            }
        }

        protected static void GetMapLocationsSharedToUsersTeam(IOrganizationService svc,
            Dictionary<Guid, MapLocation> dctMapLocations)
        {
            QueryExpression qe = new QueryExpression("powr_filteredmylocation")
            {
                ColumnSet = new ColumnSet(s_cols)
            };

            FilterExpression locationFilter = new FilterExpression(LogicalOperator.And);
            locationFilter.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, "0"));

            qe.Criteria = locationFilter;

            LinkEntity leLocationPrincipalObjectAccess = new LinkEntity(
                "powr_filteredmylocation",
                "principalobjectaccess",
                "powr_filteredmylocationid",
                "objectid",
                JoinOperator.Inner);
            leLocationPrincipalObjectAccess.EntityAlias = "POA";
            leLocationPrincipalObjectAccess.Columns = new ColumnSet("accessrightsmask");
            leLocationPrincipalObjectAccess.LinkCriteria.AddCondition(
                new ConditionExpression("accessrightsmask", ConditionOperator.NotEqual, 0));
            qe.LinkEntities.Add(leLocationPrincipalObjectAccess);

            // This nested join runs from the sharing row's principalid to teammembership.teamid
            // and is filtered to the current user's memberships. A row therefore matches when the
            // record is shared with any team the user is in, and a user in several such teams gets
            // one row per team.
            LinkEntity leLocationTeamMembership = new LinkEntity(
                "principalobjectaccess",
                "teammembership",
                "principalid",
                "teamid",
                JoinOperator.Inner);
            leLocationTeamMembership.LinkCriteria.AddCondition(
                new ConditionExpression("systemuserid", ConditionOperator.EqualUserId));
            leLocationPrincipalObjectAccess.LinkEntities.Add(leLocationTeamMembership);

            EntityCollection ec = svc.RetrieveMultiple(qe);

            // The merge rule is the same as for direct shares: new ids keep the flag the
            // constructor set, and known ids can only gain CanDelete.
            foreach (Entity entpowr_filteredmylocation in ec.Entities)
            {
                MapLocation ml = new MapLocation(entpowr_filteredmylocation);

                if (!dctMapLocations.ContainsKey(ml.Id))
                {
                    dctMapLocations.Add(ml.Id, ml);
                }
                else
                {
                    // simply update CanDelete
                    AliasedValue ravPOA = entpowr_filteredmylocation.GetAttributeValue<AliasedValue>("POA.accessrightsmask");
                    if (((int) ravPOA.Value & AccessRights.DELETE) != 0)
                    {
                        dctMapLocations[ml.Id].CanDelete = true;
                    }
                }
            }
        }

        #endregion
    }

    #endregion
}
