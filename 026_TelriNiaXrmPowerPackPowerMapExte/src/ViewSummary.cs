/*
 * Lists the active, named views of one entity for a given view type, sorted by name, as
 * ViewSummary objects. Each object holds an id, a name, a type and a default flag. GetViews builds
 * one RetrieveMultiple query against the view entity that ViewInfo maps to the requested type. It
 * then skips system lookup views before wrapping each remaining row. Only members marked
 * DataMember are part of the data contract, so Type is left out of the serialized form.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions {
    [DataContract()]
    public class ViewSummary {
        #region Protected Data Members
        protected Guid m_id;
        protected string m_strName = null;
        protected bool m_bIsDefault = false;
        #endregion

        #region Constructor
        public ViewSummary(Guid id, string strName, ViewInfo.ViewType type) {
            Id = id;
            Name = strName;
            Type = type;
        }
        #endregion

        #region Public Properties

        [DataMember()]
        public Guid Id {
            get { return m_id; }
            set { m_id = value; }
        }

        [DataMember()]
        public string Name {
            get { return m_strName; }
            set { m_strName = value; }
        }

        /// <summary>
        /// This property has no DataMember attribute, so data contract serialization does not emit
        /// it.
        /// </summary>
        public ViewInfo.ViewType Type { get; set; }

        [DataMember()]
        public bool IsDefault {
            get { return m_bIsDefault; }
            set { m_bIsDefault = value; }
        }

        #endregion

        #region Static Methods
        
        public static List<ViewSummary> GetViews(ViewInfo.ViewType qtype, string strEntity, IOrganizationService svc) {
            
            QueryExpression query = new QueryExpression();
            // The enum's integer value is used as an index into ViewInfo's entity-name array, so
            // the enum order and the array order must stay aligned.
            query.EntityName = ViewInfo.s_strViewTypeEntityName[(int)qtype];
            
            query.ColumnSet = new ColumnSet(new string[] { "name" });
            // isdefault is only requested for saved views, so views of other types always keep
            // IsDefault false.
            if (qtype == ViewInfo.ViewType.saved)
                query.ColumnSet.AddColumn("isdefault");

            FilterExpression fltr = new FilterExpression();
            // Views must be active (statecode 0) and must belong to the requested entity's logical
            // name.
            fltr.AddCondition( new ConditionExpression("statecode", ConditionOperator.Equal, 0));
            fltr.AddCondition(new ConditionExpression("name", ConditionOperator.NotNull));
            fltr.AddCondition(new ConditionExpression("returnedtypecode", ConditionOperator.NotNull));
            fltr.AddCondition(new ConditionExpression("returnedtypecode", ConditionOperator.Equal, strEntity));
            query.Criteria = fltr;

            query.Orders.Add(new OrderExpression("name", OrderType.Ascending));

            RetrieveMultipleRequest request = new RetrieveMultipleRequest();
            request.Query = query;
            RetrieveMultipleResponse response = (RetrieveMultipleResponse)svc.Execute(request);

            List<ViewSummary> viewList = new List<ViewSummary>();
            foreach (Entity entViews in response.EntityCollection.Entities) {
                // The Contains check means a row without a name is skipped instead of failing on
                // ToLower.
                if (entViews.Contains("name")) {
                    string strViewName = entViews.GetAttributeValue<string>("name");
                    // The check ignores case, so a view named "Lookup View Contacts" or "LOOKUP
                    // VIEW" is dropped from the list.
                    if (strViewName.ToLower().StartsWith("lookup view")) continue;
                    
                    ViewSummary view = new ViewSummary(entViews.Id, strViewName, qtype);
                    // The Contains check is needed because the attribute is absent when it was not
                    // queried, or when it has no value.
                    if (entViews.Contains("isdefault") && entViews.GetAttributeValue<bool>("isdefault"))
                        view.IsDefault = true;
                    viewList.Add(view);
                }
            }
            // The list keeps the server's ascending name order, and it is empty when nothing
            // matches.
            return viewList;
        }

        #endregion

    }            //  ViewSummary class
}                //  TelriNia.Xrm.PowerPack.PowerMap.Extensions namespace
