/*
 * Keeps auto-number definitions in step with two stores when a definition record is created,
 * updated or deleted: an XML list held on a record linked from an organization-level record, and a
 * remote counter reached through AutoNumberClient. Execute picks one handler by message name, and
 * each handler acts only when the definition's state option equals 207280000, reporting that
 * through the shared ref flag. Every store write happens only at stage 20; at other stages the
 * handlers just set the flag. Find_Organization locates the organization-level record, whose
 * lookup names the record whose XML column the helpers rewrite; on create, Create_User makes that
 * record when the lookup is empty.
 */
namespace AutoNumbering
{
    #region Using Statements
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security;
    using System.ServiceModel;
    using System.Xml;
    using System.Xml.Linq;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    using TelriNia.Xrm.PowerPack.PowerAutoNumber.Library;
    #endregion

    /// <summary>
    /// Holds no state between calls; everything a handler needs comes from the execution context
    /// and the organization service passed in.
    /// </summary>
    internal class AutoNumberMetadataSync
    {
        /// <summary>
        /// Returns false when the message matches none of the three names, or when the chosen
        /// handler returns before its state check passes; otherwise the handler has set the flag to
        /// true.
        /// </summary>
        public bool Execute(IPluginExecutionContext plugin, IOrganizationService service)
        {
            bool doAutoNumber = false;
            if (plugin.MessageName == StringResolver.ResolveString(1019))
            {
                this.ASG_Create(plugin, service, ref doAutoNumber);
            }
            else if (plugin.MessageName == StringResolver.ResolveString(466))
            {
                this.ASG_Update(plugin, service, ref doAutoNumber);
            }
            else if (plugin.MessageName == StringResolver.ResolveString(1032))
            {
                this.ASG_Delete(plugin, service, ref doAutoNumber);
            }

            return doAutoNumber;
        }

        #region AutoNumberMetadata - Create
        /// <summary>
        /// On create, the target must be an Entity or the handler throws. A state option other than
        /// 207280000 ends it with the flag left false.
        /// </summary>
        private void ASG_Create(IPluginExecutionContext plugin, IOrganizationService service, ref bool doAutoNumber)
        {
            Entity entity = new Entity();
            if (plugin.InputParameters.Contains(StringResolver.ResolveString(126))
                && plugin.InputParameters[StringResolver.ResolveString(126)] is Entity)
            {
                entity = (Entity)plugin.InputParameters[StringResolver.ResolveString(126)];
            }
            else
            {
                string message = StringResolver.ResolveString(6925);
                throw new InvalidPluginExecutionException(message);
            }

            OptionSetValue state = new OptionSetValue();
            // When the state attribute is absent, state keeps a fresh OptionSetValue whose Value
            // is 0, so the check below returns early.
            if (entity.Contains(StringResolver.ResolveString(7133))) state = entity.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(7133));
            if (state.Value != 207280000) return;

            // At any stage other than 20 the handler only flags the record; no store is touched.
            if (plugin.Stage != 20) doAutoNumber = true;
            else
            {
                doAutoNumber = true;
                // At stage 20 of a create the target has no id yet, so the definition is given
                // one here, and the XML and the remote counter use it.
                entity.Id = Guid.NewGuid();

                string logical_name = String.Empty;
                string index = String.Empty;
                string attribute = String.Empty;

                // Each of the three strings stays empty when the target lacks its attribute.
                if (entity.Contains(StringResolver.ResolveString(3268))) logical_name = entity.GetAttributeValue<string>(StringResolver.ResolveString(3268)).ToString();
                if (entity.Contains(StringResolver.ResolveString(3330))) index = entity.GetAttributeValue<string>(StringResolver.ResolveString(3330)).ToString();
                if (entity.Contains(StringResolver.ResolveString(7172))) attribute = entity.GetAttributeValue<string>(StringResolver.ResolveString(7172)).ToString();

                // The duplicate check is keyed by the attribute string and the new id; any match
                // aborts the create before the XML or the counter is written.
                EntityCollection exist = QueryHelper.RetrieveActiveByKeyAndId(service, attribute, entity.Id);
                if (exist.Entities.Count > 0) throw new InvalidPluginExecutionException(StringResolver.ResolveString(7197));

                OptionSetValue yearAndPeriod = entity.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(3431));
                // The flag is true only for option value 1; an absent option yields null and so
                // false.
                bool appendYearAndPeriod = yearAndPeriod != null && yearAndPeriod.Value == 1;

                EntityCollection organization = Find_Organization(service);
                if (organization.Entities.Count > 0)
                {
                    // Only the first row returned is used.
                    Entity organizationrecord = organization[0];

                    if (organizationrecord.Contains(StringResolver.ResolveString(1799)))
                    {
                        EntityReference user = (EntityReference)organizationrecord.Attributes[StringResolver.ResolveString(1799)];
                        // With six arguments, overload resolution picks the overload without the
                        // optional parameter, so this appends a new row whose year-and-period flag
                        // is written as False.
                        this.Update_AttributeValues(service, user.Id, attribute, logical_name, index, entity.Id);
                        // The seven-argument overload then finds that same row by id and
                        // overwrites its year-and-period flag with the real value, so the two
                        // calls must stay in this order.
                        this.Update_AttributeValues(service, user.Id, attribute, logical_name, index, entity.Id, appendYearAndPeriod);
                    }
                    else
                    {
                        // With no lookup yet, a new record is created with a one-row XML list, and
                        // the organization record is pointed at it so later calls take the branch
                        // above.
                        Guid createuser = this.Create_User(service, attribute, logical_name, index, entity.Id, appendYearAndPeriod);
                        organizationrecord.Attributes[StringResolver.ResolveString(1799)] = new EntityReference(StringResolver.ResolveString(3045), createuser);
                        service.Update(organizationrecord);
                    }

                    // The operation id combines the organization id and name with the single
                    // config value; GetConfigValue throws unless exactly one config entry exists.
                    OperationId operationid = QueryHelper.CreateOperationId(plugin.OrganizationId, plugin.OrganizationName, this.GetConfigValue(service));
                    Boolean exists = false;
                    AutoNumberClient client = QueryHelper.CreateAutoNumberClient(service, out exists);
                    int startValue = 0;
                    // The remote counter starts at 0 unless the target carries a start value.
                    if (entity.Contains(StringResolver.ResolveString(6633)))
                    {
                        startValue = entity.GetAttributeValue<int>(StringResolver.ResolveString(6633));
                    }
                    // The counter is keyed by the definition id as a string, the same id stored in
                    // the XML row. A failed result throws with the service's message after the XML
                    // has already been written.
                    ResultOfint created = client.Create(operationid, entity.Id.ToString(), startValue);
                    if (!created.Success) throw new InvalidPluginExecutionException(created.Message);
                }
            }
        }
        #endregion

        #region AutoNumberMetadata - Update
        /// <summary>
        /// On update, a missing target throws a plain Exception, not the plugin exception used on
        /// create.
        /// </summary>
        private void ASG_Update(IPluginExecutionContext plugin, IOrganizationService service, ref bool doAutoNumber)
        {
            Entity member = new Entity();
            if (plugin.InputParameters.Contains(StringResolver.ResolveString(126))
                && plugin.InputParameters[StringResolver.ResolveString(126)] is Entity)
            {
                member = (Entity)plugin.InputParameters[StringResolver.ResolveString(126)];
            }
            else
            {
                string message = StringResolver.ResolveString(139);
                throw new Exception(message);
            }

            // Targets of any other logical name are ignored and the flag stays false.
            if (member.LogicalName != StringResolver.ResolveString(1121)) return;

            // Without a pre-image nothing happens, because each value below falls back to it.
            if (!(plugin.PreEntityImages.Contains(StringResolver.ResolveString(1376))
                && plugin.PreEntityImages[StringResolver.ResolveString(1376)] != null)) return;

            OptionSetValue state = new OptionSetValue();
            Entity pre = plugin.PreEntityImages[StringResolver.ResolveString(1376)];
            // A state in the target wins; otherwise the pre-image's state is used, so an update
            // that does not touch state still qualifies when the stored state is 207280000.
            if (member.Contains(StringResolver.ResolveString(7133))) state = member.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(7133));
            else state = pre.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(7133));
            if (state.Value != 207280000) return;

            doAutoNumber = true;

            // No remote counter call is made on update; only the XML row changes.
            if (plugin.Stage == 20)
            {
                string logical_name = String.Empty;
                string index = String.Empty;
                string attribute = String.Empty;

                // For each field the target's value wins, then the pre-image's, then an empty
                // string. An empty result later leaves that XML attribute unchanged.
                if (member.Contains(StringResolver.ResolveString(3268))) logical_name = member.GetAttributeValue<string>(StringResolver.ResolveString(3268)).ToString();
                else logical_name = pre.GetAttributeValue<string>(StringResolver.ResolveString(3268)) ?? String.Empty;
                if (member.Contains(StringResolver.ResolveString(3330))) index = member.GetAttributeValue<string>(StringResolver.ResolveString(3330)).ToString();
                else index = pre.GetAttributeValue<string>(StringResolver.ResolveString(3330)) ?? String.Empty;
                if (member.Contains(StringResolver.ResolveString(7172))) attribute = member.GetAttributeValue<string>(StringResolver.ResolveString(7172)).ToString();
                else attribute = pre.GetAttributeValue<string>(StringResolver.ResolveString(7172)) ?? String.Empty;

                // The same duplicate check as on create, but keyed by the existing record id.
                EntityCollection exist = QueryHelper.RetrieveActiveByKeyAndId(service, attribute, member.Id);
                if (exist.Entities.Count > 0) throw new InvalidPluginExecutionException(StringResolver.ResolveString(7286));

                bool appendYearAndPeriod = false;
                OptionSetValue yearAndPeriod;
                if (member.Contains(StringResolver.ResolveString(3431))) yearAndPeriod = member.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(3431));
                else yearAndPeriod = pre.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(3431));
                // Example: the target omits the option and the pre-image holds 1, so the row's
                // flag becomes True; if neither holds it, it is written as False.
                if (yearAndPeriod != null && yearAndPeriod.Value == 1) appendYearAndPeriod = true;

                EntityCollection organization = Find_Organization(service);
                if (organization.Entities.Count > 0)
                {
                    Entity organizationrecord = organization[0];

                    // When the organization record has no lookup, the update does nothing to the
                    // XML; only create makes the linked record.
                    if (organizationrecord.Contains(StringResolver.ResolveString(1799)))
                    {
                        EntityReference user = (EntityReference)organizationrecord.Attributes[StringResolver.ResolveString(1799)];

                        // Updates only the row whose id attribute matches; if no row matches, the
                        // XML is saved back unchanged.
                        this.Update_AttributeValues(service, user.Id, attribute, logical_name, index, member.Id, appendYearAndPeriod);
                    }
                }
            }
        }
        #endregion

        #region AutoNumberMetadata - Delete
        /// <summary>
        /// On delete the target is not read; everything comes from the pre-image, which must be
        /// present or a plain Exception is thrown.
        /// </summary>
        private void ASG_Delete(IPluginExecutionContext plugin, IOrganizationService service, ref bool doAutoNumber)
        {
            OptionSetValue state = new OptionSetValue();
            // The state is taken from the pre-image alone; when it is absent the default Value 0
            // makes the handler return.
            if (!(plugin.PreEntityImages.Contains(StringResolver.ResolveString(1376))
                && plugin.PreEntityImages[StringResolver.ResolveString(1376)] != null))
            {
                string message = StringResolver.ResolveString(1413);
                throw new Exception(message);
            }

            Entity pre = plugin.PreEntityImages[StringResolver.ResolveString(1376)];
            if (pre.Contains(StringResolver.ResolveString(7133))) state = pre.GetAttributeValue<OptionSetValue>(StringResolver.ResolveString(7133));
            if (state.Value != 207280000) return;

            doAutoNumber = true;

            if (plugin.Stage == 20)
            {
                // The definition id is read from the pre-image by direct cast, so the attribute
                // must hold a Guid.
                Guid autonumberId = (Guid)pre[StringResolver.ResolveString(1162)];

                EntityCollection exist = Find_Organization(service);
                if (exist.Entities.Count > 0)
                {
                    Entity existrecord = exist[0];
                    if (existrecord.Contains(StringResolver.ResolveString(1799)))
                    {
                        EntityReference ownerid = (EntityReference)existrecord.Attributes[StringResolver.ResolveString(1799)];
                        // The XML rows are removed first, and then the remote counter with the
                        // same id is deleted; a failed delete result throws after the XML has been
                        // saved.
                        this.Delete_AttributeValues(service, ownerid.Id, autonumberId);
                        OperationId operationid = QueryHelper.CreateOperationId(plugin.OrganizationId, plugin.OrganizationName, this.GetConfigValue(service));
                        Boolean exists = false;
                        AutoNumberClient client = QueryHelper.CreateAutoNumberClient(service, out exists);
                        ResultOfint deleted = client.Delete(operationid, autonumberId.ToString());
                        if (!deleted.Success) throw new InvalidPluginExecutionException(deleted.Message);
                    }
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns every match of a single equality condition; callers read only the first row, and
        /// its lookup column drives the rest of the flow.
        /// </summary>
        private static EntityCollection Find_Organization(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression(StringResolver.ResolveString(3154));
            query.ColumnSet.AddColumns(StringResolver.ResolveString(1799), StringResolver.ResolveString(388), StringResolver.ResolveString(2192));
            query.Criteria = new FilterExpression();
            query.Criteria.AddCondition(StringResolver.ResolveString(388), ConditionOperator.Equal, StringResolver.ResolveString(7375));

            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Appends one row to the stored XML and saves the record; any error is rethrown as
        /// InvalidPluginExecutionException with only its message kept.
        /// </summary>
        private string Update_AttributeValues(IOrganizationService service, Guid userId, string attribute, string logical_name, string index, Guid autonumberId)
        {
            try
            {
                Entity user = service.Retrieve(StringResolver.ResolveString(3045), userId, new ColumnSet(StringResolver.ResolveString(3118)));
                if (user == null) return StringResolver.ResolveString(3143);

                // This overload always writes the year-and-period flag as False; the
                // seven-argument overload sets the real value afterwards.
                bool appendyearandperiod = false;
                string attributevalues = user.Attributes[StringResolver.ResolveString(3118)].ToString();
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml resolves no external resources named in the stored
                // text.
                doc.XmlResolver = null;
                doc.LoadXml(attributevalues);

                XmlElement attributevalue = doc.CreateElement(StringResolver.ResolveString(7633));
                XmlNode name = doc.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(388), null);
                name.Value = attribute;
                attributevalue.Attributes.SetNamedItem(name);
                // Appending an element that is already a child moves it to the end, so the
                // repeated AppendChild calls still leave one new row.
                doc.DocumentElement.AppendChild(attributevalue);

                XmlNode appendyearandperiodxml = doc.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(534), null);
                appendyearandperiodxml.Value = appendyearandperiod.ToString();
                attributevalue.Attributes.SetNamedItem(appendyearandperiodxml);
                doc.DocumentElement.AppendChild(attributevalue);

                XmlNode logicalname = doc.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(397), null);
                logicalname.Value = logical_name;
                attributevalue.Attributes.SetNamedItem(logicalname);
                doc.DocumentElement.AppendChild(attributevalue);

                XmlNode current = doc.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(420), null);
                current.Value = index.ToString();
                attributevalue.Attributes.SetNamedItem(current);
                doc.DocumentElement.AppendChild(attributevalue);

                XmlNode autonumberid = doc.CreateNode(XmlNodeType.Attribute, StringResolver.ResolveString(363), null);
                autonumberid.Value = autonumberId.ToString();
                attributevalue.Attributes.SetNamedItem(autonumberid);
                doc.DocumentElement.AppendChild(attributevalue);

                // Only the root element's markup is stored, so an XML declaration in the loaded
                // text is not written back.
                attributevalues = doc.DocumentElement.OuterXml;
                user[StringResolver.ResolveString(3118)] = attributevalues;
                service.Update(user);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

            return StringResolver.ResolveString(1876);
        }

        /// <summary>
        /// Builds the first version of the linked record, with a one-row XML list and the config
        /// value. It needs exactly one config entry; otherwise it throws before anything is
        /// created.
        /// </summary>
        private Guid Create_User(IOrganizationService service, string attribute, string logical_name, string index, Guid autonumberId, bool appendyearandperiod)
        {
            EntityCollection configEntries = QueryHelper.RetrieveConfigEntries(service);
            // Zero or several config entries both fail here.
            if (configEntries.Entities.Count != 1) throw new InvalidPluginExecutionException(StringResolver.ResolveString(4068));

            string configValue = configEntries.Entities[0].Attributes[StringResolver.ResolveString(1355)].ToString();
            Entity entityuser = new Entity(StringResolver.ResolveString(3045));
            // The XML is built by concatenation, with the text values escaped.
            entityuser[StringResolver.ResolveString(3118)] = StringResolver.ResolveString(7648) + SecurityElement.Escape(configValue) + StringResolver.ResolveString(7707) + SecurityElement.Escape(attribute)
                + StringResolver.ResolveString(4236) + appendyearandperiod.ToString()
                + StringResolver.ResolveString(4265) + SecurityElement.Escape(logical_name)
                + StringResolver.ResolveString(4327) + SecurityElement.Escape(index)
                + StringResolver.ResolveString(4358) + autonumberId.ToString()
                + StringResolver.ResolveString(7748);
            // Returns the new record's id, which the caller stores in the organization lookup.
            return service.Create(entityuser);
        }

        /// <summary>
        /// Finds the first row whose id attribute equals the given id, changes it in place and
        /// saves the whole document. Errors are rethrown as InvalidPluginExecutionException.
        /// </summary>
        private string Update_AttributeValues(IOrganizationService service, Guid userId, string attribute, string logical_name, string index, Guid autonumberId, bool appendyearandperiod = false)
        {
            try
            {
                Entity user = service.Retrieve(StringResolver.ResolveString(3045), userId, new ColumnSet(StringResolver.ResolveString(3118)));
                if (user == null) return StringResolver.ResolveString(3143);

                string attributevalues = user.Attributes[StringResolver.ResolveString(3118)].ToString();
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(attributevalues);

                // Every child of the root is treated as a row element.
                foreach (XmlElement row in doc.DocumentElement.ChildNodes)
                {
                    if (row.Attributes[StringResolver.ResolveString(363)].Value == autonumberId.ToString())
                    {
                        // An empty or null value keeps the stored attribute as it is; the
                        // year-and-period flag is always overwritten with the value passed in.
                        if (!String.IsNullOrEmpty(attribute)) row.Attributes[StringResolver.ResolveString(388)].Value = attribute;
                        if (!String.IsNullOrEmpty(logical_name)) row.Attributes[StringResolver.ResolveString(397)].Value = logical_name;
                        if (!String.IsNullOrEmpty(index)) row.Attributes[StringResolver.ResolveString(420)].Value = index;
                        row.Attributes[StringResolver.ResolveString(534)].Value = appendyearandperiod.ToString();
                        break;
                    }
                }

                // The record is saved even when no row matched.
                user[StringResolver.ResolveString(3118)] = doc.DocumentElement.OuterXml;
                service.Update(user);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

            return StringResolver.ResolveString(1876);
        }

        /// <summary>
        /// Removes rows matching the id anywhere in the document, not only direct children, and
        /// saves the record. Errors are rethrown as InvalidPluginExecutionException.
        /// </summary>
        private string Delete_AttributeValues(IOrganizationService service, Guid userId, Guid autonumberId)
        {
            try
            {
                Entity user = service.Retrieve(StringResolver.ResolveString(3045), userId, new ColumnSet(StringResolver.ResolveString(3118)));
                if (user == null) return StringResolver.ResolveString(3143);

                string attributevalues = user.Attributes[StringResolver.ResolveString(3118)].ToString();
                // XDocument is used here, while the other helpers use XmlDocument.
                XDocument doc = XDocument.Parse(attributevalues);

                // Remove runs over the filtered sequence, so every matching row goes, not just the
                // first.
                doc.Descendants(StringResolver.ResolveString(7633))
                    .Where(row => row.Attribute(StringResolver.ResolveString(363)).Value == autonumberId.ToString())
                    .Remove();

                // XDocument.ToString writes the document without its declaration.
                user[StringResolver.ResolveString(3118)] = doc.ToString();
                service.Update(user);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }

            return StringResolver.ResolveString(1876);
        }

        /// <summary>
        /// Reads the single config entry's value for building operation ids; callers use it on both
        /// the create and delete paths.
        /// </summary>
        public string GetConfigValue(IOrganizationService service)
        {
            EntityCollection configEntries = QueryHelper.RetrieveConfigEntries(service);
            // Unlike Create_User, this throws a plain Exception when the entry count is not
            // exactly one.
            if (configEntries.Entities.Count != 1) throw new Exception(StringResolver.ResolveString(4068));

            string configValue = configEntries.Entities[0].Attributes[StringResolver.ResolveString(1355)].ToString();
            return configValue;
        }
        #endregion
    }
}
