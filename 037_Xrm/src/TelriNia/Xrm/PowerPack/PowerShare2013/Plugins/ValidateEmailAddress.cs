namespace TelriNia.Xrm.PowerPack.PowerShare2013.Plugins
{
    using TelriNia.Xrm.Common;
    using TelriNia.Xrm.PowerPack.PowerShare2013.Plugins.Helper;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Verifies that the email address is entered on an
    /// email address field on the record to ensure
    /// form submittals will not fail
    /// </summary>
    public class ValidateEmailAddress : DrariVan
    {
        /// <summary>
        /// Execute the extension using the provided paramaters.
        /// </summary>
        /// <param name="strParams">A string of parameters as passed into this extension.</param>
        /// <param name="pvdr">The plugin service provider.</param>
        /// <param name="svc">The organization service from the plugin executing this extension.</param>
        /// <returns>JSON with the entity name, its records with their names and email addresses, and a message listing records without an email address</returns>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // strParams is JSON with TypeName and Guids members; a null value here makes the
            // deserializer throw, which the plugin reports as an error result.
            PassedDetail objPassedDetails = JsonHelper.JsonDeserialize<PassedDetail>(strParams);

            return this.ValidateEmailIds(svc, objPassedDetails.TypeName, objPassedDetails.Guids);
        }

        /// <summary>
        /// Guids is a comma-separated id list, for example "a,b" gives two values for one In
        /// condition. Only fullname and emailaddress1 are read, so TypeName must have both
        /// attributes.
        /// </summary>
        private string ValidateEmailIds(IOrganizationService service, string TypeName, string Guids)
        {
            QueryExpression query = new QueryExpression(TypeName);
            FilterExpression filter = new FilterExpression();
            filter.FilterOperator = LogicalOperator.Or;
            ConditionExpression condition = new ConditionExpression();
            // The primary key attribute is assumed to be the type name plus "id", for example
            // contact gives contactid.
            condition.AttributeName = TypeName + "id";
            condition.Operator = ConditionOperator.In;
            // Pieces are added untrimmed, so "a, b" passes " b" with a leading space as a value.
            foreach (string strId in Guids.Split(','))
            {
                condition.Values.Add(strId);
            }
            filter.Conditions.Add(condition);
            query.Criteria.AddFilter(filter);
            query.ColumnSet = new ColumnSet();
            query.ColumnSet.AddColumn("fullname");
            query.ColumnSet.AddColumn("emailaddress1");

            EntityCollection collEntity = service.RetrieveMultiple(query);
            ReturnedDetail objReturnedDetail = new ReturnedDetail();
            objReturnedDetail.EntityName = TypeName;
            objReturnedDetail.Records = new List<EntityRecord>();
            foreach (var item in collEntity.Entities)
            {
                EntityRecord objEntityRecord = new EntityRecord();
                objEntityRecord.PrimaryId = item.Id;
                if (item.Attributes.ContainsKey("fullname"))
                    objEntityRecord.Name = item.GetAttributeValue<string>("fullname");
                else
                    objEntityRecord.Name = string.Empty;
                // A record whose email is null is absent from Attributes and lands in the else
                // branch; its name joins Message.
                if (item.Attributes.ContainsKey("emailaddress1"))
                    objEntityRecord.EmailAddress = item.GetAttributeValue<string>("emailaddress1");
                else
                {
                    // Message starts as an empty string, so the first missing record starts the
                    // list and later ones append, for example "-Ann<br />-Bob<br />".
                    if (string.IsNullOrEmpty(objReturnedDetail.Message))
                        objReturnedDetail.Message = string.Format("-{0}<br />", objEntityRecord.Name);
                    else

                        objReturnedDetail.Message = string.Format("{0}-{1}<br />", objReturnedDetail.Message, objEntityRecord.Name);
                    objEntityRecord.EmailAddress = string.Empty;
                }
                objReturnedDetail.Records.Add(objEntityRecord);
            }

            // Records keep the order returned by RetrieveMultiple; ids that match no record simply
            // do not appear.
            return JsonHelper.JsonSerializer(objReturnedDetail);
        }
    }
}
