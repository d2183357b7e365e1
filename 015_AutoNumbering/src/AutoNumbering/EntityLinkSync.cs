/*
 * Cleans up linked records when a target record carries a combined string value in the form
 * "number|key". Execute splits that value and queries by the whole value. If matches exist, it
 * strips the target's id from an XML attribute on the configuration record linked from each of two
 * key-based lookups. If there are none, it deletes those looked-up records and their linked
 * configuration records instead. The three helpers return the resolved success marker or an
 * exception message, and Execute turns any other result into a thrown exception, so later steps
 * only run after earlier ones succeed.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace AutoNumbering
{
    class EntityLinkSync
    {
        /// <summary>
        /// The target must hold the combined string attribute and the id attribute; if either is
        /// absent, the attribute read, the cast or the ToString call throws before any query runs.
        /// </summary>
        public static void Execute(IPluginExecutionContext context, IOrganizationService service, Entity target)
        {
            EntityCollection results;
            Guid firstLinkedId;
            Guid secondLinkedId;
            Guid targetId;
            Guid firstRecordId;
            string key = "";
            int mode = 0;
            string combinedValue = target.GetAttributeValue<string>(StringResolver.ResolveString(1522)).ToString();
            string[] parts = combinedValue.Split('|');
            // Every exception below, including the ones thrown deliberately, stops the remaining
            // steps and reaches the caller, so the failed cleanup is reported and not taken for
            // success.
            try
            {
                // A value such as "3|ABC" gives two parts and continues, while "ABC" or "3|A|B"
                // returns without any change.
                if (parts.Length != 2)
                    return;
                // int.Parse throws a FormatException for a non-numeric first part, and the rethrow
                // below passes it to the caller.
                mode = int.Parse(parts[0]);
                key = parts[1];
                targetId = (Guid)target[StringResolver.ResolveString(1162)];
                results = QueryHelper.RetrieveByKey(service, combinedValue);
                // A positive count selects the detach path. Zero selects the delete path, so the
                // final else is reached only if the count were negative.
                if (results.Entities.Count > 0)
                {
                    results = QueryHelper.RetrieveByCombinedValue(service, key, StringResolver.ResolveString(1786));
                    // Exactly one match is required; with zero or several, the method returns and
                    // leaves the second lookup untouched.
                    if (results.Entities.Count != 1)
                        return;
                    Entity record = results.Entities[0];
                    EntityReference configReference = (EntityReference)results.Entities[0].Attributes[StringResolver.ResolveString(1799)];
                    firstLinkedId = configReference.Id;
                    // The target's id is removed from the linked configuration record's XML. Only
                    // the returned success marker lets processing go on to the update and the
                    // second lookup.
                    string result = RemoveEntryFromXml(service, firstLinkedId, targetId);
                    if (result != StringResolver.ResolveString(1876))
                        throw new Exception(StringResolver.ResolveString(1885));
                    service.Update(record);
                    // The second lookup repeats the same steps for the other resolved type value.
                    results = QueryHelper.RetrieveByCombinedValue(service, key, StringResolver.ResolveString(2031));
                    if (results.Entities.Count != 1)
                        return;
                    record = results.Entities[0];
                    configReference = (EntityReference)results.Entities[0].Attributes[StringResolver.ResolveString(1799)];
                    secondLinkedId = configReference.Id;
                    result = RemoveEntryFromXml(service, secondLinkedId, targetId);
                    if (result != StringResolver.ResolveString(1876))
                        throw new Exception(StringResolver.ResolveString(2044));
                    service.Update(record);
                }
                else if (results.Entities.Count == 0)
                {
                    string status = "";
                    EntityCollection firstMatches = QueryHelper.RetrieveByCombinedValue(service, key, StringResolver.ResolveString(1786));
                    EntityCollection secondMatches = QueryHelper.RetrieveByCombinedValue(service, key, StringResolver.ResolveString(2031));
                    // The fallback runs only when neither lookup has exactly one match. For
                    // example, counts of 0 and 2 take the fallback, while 1 and 0 delete just the
                    // first record's links.
                    if (firstMatches.Entities.Count != 1 && secondMatches.Entities.Count != 1)
                    {
                        QueryHelper.SetFallbackRecordState(service);
                        return;
                    }
                    // Both ids start empty and are only read later under the same count check that
                    // assigns them.
                    firstRecordId = Guid.Empty;
                    Guid firstConfigId = Guid.Empty;
                    EntityReference linkReference;
                    if (firstMatches.Entities.Count == 1)
                    {
                        firstRecordId = (Guid)firstMatches.Entities[0].Attributes[StringResolver.ResolveString(2192)];
                        linkReference = (EntityReference)firstMatches.Entities[0].Attributes[StringResolver.ResolveString(1799)];
                        firstConfigId = linkReference.Id;
                    }
                    if (secondMatches.Entities.Count == 1)
                    {
                        Guid secondRecordId = (Guid)secondMatches.Entities[0].Attributes[StringResolver.ResolveString(2192)];
                        linkReference = (EntityReference)secondMatches.Entities[0].Attributes[StringResolver.ResolveString(1799)];
                        Guid secondConfigId = linkReference.Id;
                        // Any record found by the second record's id is deleted before the link
                        // and configuration records; only the first of several matches is removed.
                        EntityCollection relatedRecords = QueryHelper.RetrieveByGuidId(service, secondRecordId);
                        if (relatedRecords.Entities.Count > 0)
                        {
                            Entity relatedRecord = relatedRecords.Entities[0];
                            service.Delete(StringResolver.ResolveString(2245), relatedRecord.Id);
                        }
                        // The second record's link and configuration are deleted before the first
                        // record's, and a failure here stops the run before the first record's
                        // pair is touched.
                        status = DeleteLinkRecord(service, secondRecordId);
                        if (status != StringResolver.ResolveString(1876))
                            throw new Exception(StringResolver.ResolveString(2304) + status);
                        status = DeleteConfigRecord(service, secondConfigId);
                        if (status != StringResolver.ResolveString(1876))
                            throw new Exception(StringResolver.ResolveString(2425) + status);
                    }
                    if (firstMatches.Entities.Count == 1)
                    {
                        status = DeleteLinkRecord(service, firstRecordId);
                        if (status != StringResolver.ResolveString(1876))
                            throw new Exception(StringResolver.ResolveString(2573) + status);
                        status = DeleteConfigRecord(service, firstConfigId);
                        if (status != StringResolver.ResolveString(1876))
                            throw new Exception(StringResolver.ResolveString(2694) + status);
                    }
                }
                else
                    throw new Exception(StringResolver.ResolveString(2842) + combinedValue + StringResolver.ResolveString(3030) + targetId);
            }
            catch
            { throw; }
        }
        /// <summary>
        /// Returns the success marker after saving the edited XML, or the text of any exception,
        /// including a failed cast of a non-element child or a child missing the compared
        /// attribute.
        /// </summary>
        static string RemoveEntryFromXml(IOrganizationService service, Guid recordId, Guid entryId)
        {
            try
            {
                Entity entity = service.Retrieve(StringResolver.ResolveString(3045), recordId, new Microsoft.Xrm.Sdk.Query.ColumnSet(StringResolver.ResolveString(3118)));
                if (entity == null)
                {
                    return StringResolver.ResolveString(3143);
                }
                string xml = entity.Attributes[StringResolver.ResolveString(3118)].ToString();
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                // With no resolver set, LoadXml does not fetch external DTDs or entities named in
                // the stored XML.
                document.XmlResolver = null;
                document.LoadXml(xml);
                foreach (var item in document.DocumentElement.ChildNodes)
                {
                    System.Xml.XmlElement element = (System.Xml.XmlElement)item;
                    // Guid.ToString gives the lowercase hyphenated form, so a stored value only
                    // matches if it is written exactly that way; the comparison is ordinal.
                    if (element.Attributes[StringResolver.ResolveString(363)].Value == entryId.ToString())
                        document.DocumentElement.RemoveChild(element);
                }
                // Only the root element's markup is stored back, so any XML declaration in the
                // original text is not written again.
                xml = document.DocumentElement.OuterXml;
                entity[StringResolver.ResolveString(3118)] = xml;
                service.Update(entity);
                return StringResolver.ResolveString(1876);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Errors are returned rather than thrown so that Execute can add its own prefix to the
        /// message before throwing.
        /// </summary>
        static string DeleteConfigRecord(IOrganizationService service, Guid recordId)
        {
            try
            {
                service.Delete(StringResolver.ResolveString(3045), recordId);
                return StringResolver.ResolveString(1876);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// This follows the same pattern as DeleteConfigRecord but deletes from a different
        /// resolved entity name.
        /// </summary>
        static string DeleteLinkRecord(IOrganizationService service, Guid recordId)
        {
            try
            {
                service.Delete(StringResolver.ResolveString(3154), recordId);
                return StringResolver.ResolveString(1876);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
