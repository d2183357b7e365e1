using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    /// <summary>
    /// Only the DataMember properties are serialized for the client; the static query methods are
    /// not.
    /// </summary>
    [DataContract]
    public class MapDefinition
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public bool CanEdit { get; set; }
        [DataMember]
        public bool CanDelete { get; set; }
        [DataMember]
        public List<MapView> MapViews { get; set; }
        [DataMember]
        public double HeatMapIntensity { get; set; }
        [DataMember]
        public double HeatMapRadius { get; set; }
        [DataMember]
        public String HeatMapColorGradientXML { get; set; }

        /// <summary>
        /// The owned query must run first, on an empty dictionary. It uses Add without a key check,
        /// so it throws if a map is already present. The shared queries after it only merge into
        /// existing entries.
        /// </summary>
        public static List<MapDefinition> GetMapDefinitions(IOrganizationService svc)
        {
            // Keyed by map id so that a map reached by ownership, a user share and a team share is
            // returned once.
            var dctMapDefs = new Dictionary<Guid, MapDefinition>();

            //Retrieve those map defs owned by the requesting user
            GetMapDefinitionsOwnedByUser(svc, dctMapDefs);

            //Retrieve those map defs shared to the requesting user
            GetMapDefinitionsSharedToUser(svc, dctMapDefs);

            //Retrieve those map defs shared to any of the requesting users teams
            GetMapDefinitionsSharedToUsersTeam(svc, dctMapDefs);

            // Dictionary value order is not guaranteed, so callers get no particular ordering.
            var lstMapDefs = new List<MapDefinition>();
            foreach (var mapDef in dctMapDefs.Values)
                lstMapDefs.Add(mapDef);
            return lstMapDefs;
        }

        //Adds the map definitions that are owned by the current user.
        //No permission check is needed cause the security checks are appropriately filtered out of the query.
        public static void GetMapDefinitionsOwnedByUser(IOrganizationService svc, Dictionary<Guid, MapDefinition> dctMapDefs)
        {
            //Query for the map definition information
            QueryExpression mapDefQuery = new QueryExpression("powr_map");
            mapDefQuery.ColumnSet = new ColumnSet("powr_mapid", "powr_name", "powr_heatmap_intensity", "powr_heatmap_radius", "powr_heatmap_gradient");
            // EqualUserId resolves to the user the service is acting for, so no user id has to be
            // passed in.
            mapDefQuery.Criteria.AddCondition(new ConditionExpression("ownerid", ConditionOperator.EqualUserId));
            // Only active maps are returned by all three queries.
            mapDefQuery.Criteria.AddCondition(new ConditionExpression("powr_isactive", ConditionOperator.Equal, true));
            var mapDefData = svc.RetrieveMultiple(mapDefQuery);
          
            foreach (var mapDefEntity in mapDefData.Entities)
            {
                var mapDef = new MapDefinition();
                mapDef.Id = mapDefEntity.Id;
                mapDef.Name = mapDefEntity.GetAttributeValue<String>("powr_name");
                // An owner always gets full rights, whatever any share says.
                mapDef.CanEdit = true;
                mapDef.CanDelete = true;
                // Missing numeric settings default to 0.0 and a missing gradient becomes null, so
                // the client must treat these as unset.
                mapDef.HeatMapIntensity = mapDefEntity.Contains("powr_heatmap_intensity") ? mapDefEntity.GetAttributeValue<Double>("powr_heatmap_intensity") : 0.0;
                mapDef.HeatMapRadius = mapDefEntity.Contains("powr_heatmap_radius") ? mapDefEntity.GetAttributeValue<Double>("powr_heatmap_radius") : 0.0;
                mapDef.HeatMapColorGradientXML = mapDefEntity.Contains("powr_heatmap_gradient") ? mapDefEntity.GetAttributeValue<String>("powr_heatmap_gradient") : null;
                // This makes one extra service call per map, so the cost grows with the number of
                // visible maps.
                mapDef.MapViews = MapView.GetViewsForMapDef(mapDef.Id, svc);

                dctMapDefs.Add(mapDef.Id, mapDef);             
            }
        }

        //Adds the map definitions that are shared directly to the requesting user.
        protected static void GetMapDefinitionsSharedToUser(IOrganizationService svc, Dictionary<Guid, MapDefinition> dctMapDefs)
        {
            QueryExpression query = new QueryExpression("powr_map");
            query.ColumnSet = new ColumnSet("powr_mapid", "powr_name", "powr_heatmap_intensity", "powr_heatmap_radius", "powr_heatmap_gradient");
            query.Criteria = new FilterExpression(LogicalOperator.And);
            query.Criteria.AddCondition(new ConditionExpression("powr_isactive", ConditionOperator.Equal, true));
            // An inner join, so maps with no share row at all are excluded from this query.
            LinkEntity leSharedToUser = new LinkEntity("powr_map", "principalobjectaccess", "powr_mapid", "objectid", JoinOperator.Inner);
            // Apply filtering to the relationship and not to the source PowerMap
            leSharedToUser.EntityAlias = "accessData";
            leSharedToUser.Columns = new ColumnSet("accessrightsmask");
            // Only shares made directly to the calling user, not to teams, are matched here.
            leSharedToUser.LinkCriteria.AddCondition(new ConditionExpression("principalid", ConditionOperator.EqualUserId));
            // Revoked shares can keep their principalobjectaccess row with a mask of 0, so they
            // are filtered out at the join.
            leSharedToUser.LinkCriteria.AddCondition(new ConditionExpression("accessrightsmask", ConditionOperator.GreaterThan, 0)); // Only return PowerMaps actually shared to the user, not 0 for those that have been removed from being shared
            query.LinkEntities.Add(leSharedToUser);

            var res = svc.RetrieveMultiple(query);
            
            foreach (var mapDefEntity in res.Entities)
            {
                // The AliasedValue comes from the principalobjectaccess join, so one map can
                // appear in several rows, one per share. The key check below merges those rows.
                int accessRightsMask = (int)mapDefEntity.GetAttributeValue<AliasedValue>("accessData.accessrightsmask").Value;
                //Haven't seen it before
                if (!dctMapDefs.ContainsKey(mapDefEntity.Id))                
                {
                    var mapDef = new MapDefinition();
                    mapDef.Id = mapDefEntity.Id;
                    mapDef.Name = mapDefEntity.GetAttributeValue<String>("powr_name");
                    mapDef.CanEdit = (accessRightsMask & AccessRights.WRITE) != 0;
                    mapDef.CanDelete = (accessRightsMask & AccessRights.DELETE) != 0;
                    mapDef.HeatMapIntensity = mapDefEntity.Contains("powr_heatmap_intensity") ? mapDefEntity.GetAttributeValue<Double>("powr_heatmap_intensity") : 0.0;
                    mapDef.HeatMapRadius = mapDefEntity.Contains("powr_heatmap_radius") ? mapDefEntity.GetAttributeValue<Double>("powr_heatmap_radius") : 0.0;
                    mapDef.HeatMapColorGradientXML = mapDefEntity.Contains("powr_heatmap_gradient") ? mapDefEntity.GetAttributeValue<String>("powr_heatmap_gradient") : null;
                    mapDef.MapViews = MapView.GetViewsForMapDef(mapDef.Id, svc);

                    dctMapDefs.Add(mapDef.Id, mapDef);             
                }
                else //We've seen it before in a map definitions owned by the user call, we want to be sure to apply any additional permissions, though
                {               
                    // Rights from later shares are only ever added, never removed, so the result
                    // is the union of all grants. For example, a user share with delete plus a
                    // team share with write gives both CanEdit and CanDelete as true.
                    if ((accessRightsMask & AccessRights.WRITE) != 0) //If the share includes write
                        dctMapDefs[mapDefEntity.Id].CanEdit = true; //Enable editing
                    if ((accessRightsMask & AccessRights.DELETE) != 0) //If the share includes delete
                        dctMapDefs[mapDefEntity.Id].CanDelete = true; //Enable deletion    
                }
            }
        }

        //Adds the map definitions that are shared to the teams that the requesting user is in.
        protected static void GetMapDefinitionsSharedToUsersTeam(IOrganizationService svc, Dictionary<Guid, MapDefinition> dctMapDefs)
        {
            QueryExpression query = new QueryExpression("powr_map");
            query.ColumnSet = new ColumnSet("powr_mapid", "powr_name", "powr_heatmap_intensity", "powr_heatmap_radius", "powr_heatmap_gradient");
            query.Criteria = new FilterExpression(LogicalOperator.And);
            query.Criteria.AddCondition(new ConditionExpression("powr_isactive", ConditionOperator.Equal, true));
            LinkEntity leSharedToUser = new LinkEntity("powr_map", "principalobjectaccess", "powr_mapid", "objectid", JoinOperator.Inner);
            // Apply filtering to the relationship and not to the source PowerMap
            leSharedToUser.EntityAlias = "accessData";
            leSharedToUser.Columns = new ColumnSet("accessrightsmask");
            leSharedToUser.LinkCriteria.AddCondition(new ConditionExpression("accessrightsmask", ConditionOperator.GreaterThan, 0)); // Only return PowerMaps actually shared to the team, not 0 for those that have been removed from being shared
            query.LinkEntities.Add(leSharedToUser);
            // This joins the share's principal to team membership. Only shares whose principal is
            // a team the calling user belongs to are kept.
            LinkEntity teamMembership = new LinkEntity("principalobjectaccess", "teammembership", "principalid", "teamid", JoinOperator.Inner);
            teamMembership.LinkCriteria.AddCondition(new ConditionExpression("systemuserid", ConditionOperator.EqualUserId));
            leSharedToUser.LinkEntities.Add(teamMembership);

            var res = svc.RetrieveMultiple(query);
            
            foreach (var mapDefEntity in res.Entities)
            {
                // A map shared to two of the user's teams comes back once per team share, so
                // duplicates are expected here and are merged below.
                int accessRightsMask = (int)mapDefEntity.GetAttributeValue<AliasedValue>("accessData.accessrightsmask").Value;
                //Haven't seen it before
                if (!dctMapDefs.ContainsKey(mapDefEntity.Id))                
                {
                    var mapDef = new MapDefinition();
                    mapDef.Id = mapDefEntity.Id;
                    mapDef.Name = mapDefEntity.GetAttributeValue<String>("powr_name");
                    mapDef.CanEdit = (accessRightsMask & AccessRights.WRITE) != 0;
                    mapDef.CanDelete = (accessRightsMask & AccessRights.DELETE) != 0;
                    mapDef.HeatMapIntensity = mapDefEntity.Contains("powr_heatmap_intensity") ? mapDefEntity.GetAttributeValue<Double>("powr_heatmap_intensity") : 0.0;
                    mapDef.HeatMapRadius = mapDefEntity.Contains("powr_heatmap_radius") ? mapDefEntity.GetAttributeValue<Double>("powr_heatmap_radius") : 0.0;
                    mapDef.HeatMapColorGradientXML = mapDefEntity.Contains("powr_heatmap_gradient") ? mapDefEntity.GetAttributeValue<String>("powr_heatmap_gradient") : null;
                    mapDef.MapViews = MapView.GetViewsForMapDef(mapDef.Id, svc);
                    dctMapDefs.Add(mapDef.Id, mapDef);         
                }
                else //We've seen it before in an earlier call, we want to be sure to apply any additional permissions, though
                {               
                    if ((accessRightsMask & AccessRights.WRITE) != 0) //If the share includes write
                        dctMapDefs[mapDefEntity.Id].CanEdit = true; //Enable editing
                    if ((accessRightsMask & AccessRights.DELETE) != 0) //If the share includes delete
                        dctMapDefs[mapDefEntity.Id].CanDelete = true; //Enable deletion    
                }
            }
        }
    }
}
