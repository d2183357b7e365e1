/*
 * Loads the active powr_mapview records tied to one map definition and turns each into a
 * serializable MapView. Each view gives the saved view to draw, its entity name, point or polygon
 * display, and a pin. GetViewsForMapDef orders results by powr_name and drops any record whose
 * saved-query id is missing or is not a valid Guid, so every returned view carries a parsed
 * ViewId.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    #region Data

    [DataContract]
    public class MapView
    {
        #region Constructors

        public MapView()
        {
        }

        #endregion

        #region Properties

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public Guid ViewId { get; set; }

        [DataMember]
        public string DisplayType { get; set; }

        [DataMember]
        public string Pin { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Returns an empty list when nothing matches; otherwise the list keeps the query's
        /// ascending powr_name order, because skipped records are simply left out.
        /// </summary>
        public static List<MapView> GetViewsForMapDef(Guid idMapDef, IOrganizationService svc)
        {
            QueryExpression qe = new QueryExpression("powr_mapview")
            {
                ColumnSet = new ColumnSet(
                    "powr_mapviewid",
                    "powr_name",
                    "powr_savedqueryid",
                    "powr_displaytype",
                    "powr_pin"
                    )
            };

            FilterExpression mapviewfilter = new FilterExpression(LogicalOperator.And);
            mapviewfilter.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, "0"));
            // The map definition id is matched against the powr_pppm_mode attribute.
            mapviewfilter.AddCondition(new ConditionExpression("powr_pppm_mode", ConditionOperator.Equal, idMapDef));

            qe.Criteria = mapviewfilter;

            qe.Orders.Add(new OrderExpression("powr_name", OrderType.Ascending));

            EntityCollection ec = svc.RetrieveMultiple(qe);

            List<MapView> lstViews = new List<MapView>();

            foreach (Entity mapview_entity in ec.Entities)
            {
                MapView view = new MapView();

                view.Id = mapview_entity.Id;

                // ViewId
                if (!mapview_entity.Contains("powr_savedqueryid"))
                {
                    // A record without a saved-query id is skipped entirely and never reaches the
                    // list.
                    continue;
                }

                // The saved-query id is read as text, so it must parse as a Guid; text that does
                // not parse drops the record just like a missing id.
                Guid idView = Guid.Empty;

                if (
                    Guid.TryParse(
                        mapview_entity.GetAttributeValue<string>("powr_savedqueryid"), out idView)
                    )
                {
                    view.ViewId = idView;
                }
                else
                {
                    continue;
                }

                if (mapview_entity.Contains("powr_name"))
                {
                    // EntityName is filled from powr_name, the same column the results are ordered
                    // by.
                    view.EntityName = mapview_entity.GetAttributeValue<string>("powr_name");
                }

                // The test uses the formatted value, but the raw option value is what gets
                // compared; a record with no formatted value falls back to polygon.
                if (mapview_entity.FormattedValues.ContainsKey("powr_displaytype"))
                {
                    string value = mapview_entity.GetAttributeValue<OptionSetValue>("powr_displaytype").Value.ToString();

                    // The option's value is compared with 405370004; every other value gives "polygon".
                    switch (value)
                    {
                        case "405370004":
                            view.DisplayType = "point";
                            break;

                        default: 
                            view.DisplayType = "polygon";
                            break;
                    }
                }
                else
                {
                    view.DisplayType = "polygon";
                }

                // Pin
                if (mapview_entity.Contains("powr_pin"))
                {
                    // Pin stays null when the column is absent.
                    view.Pin = mapview_entity.GetAttributeValue<string>("powr_pin");
                }

                lstViews.Add(view);
            }

            return lstViews;
        }

        #endregion
    }

    #endregion
}
