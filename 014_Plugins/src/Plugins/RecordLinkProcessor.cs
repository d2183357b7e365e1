/*
 * Cleans up link records when a target record carries a stored value of the form number|prefix.
 * UpdateLinkedRecords parses that value, queries through EntityQueries, and takes one of two
 * paths. When records match the full value, it strips the target's id from the XML held on up to
 * two link records. When nothing matches, it deletes up to two link records together with their
 * related records. The three private helpers each wrap one service call and report the outcome as
 * a string: the pooled string 2577 on success, or the exception message on failure, and the caller
 * turns any other result into an exception.
 */
using System;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Plugins
{
    class RecordLinkProcessor
    {        

        /// <summary>
        /// Works only through side effects on the service. Every exception raised inside the try
        /// block, including the ones thrown below, ends in the empty catch, so callers see a normal
        /// return whether or not the cleanup finished.
        /// </summary>
        public static void UpdateLinkedRecords(IPluginExecutionContext context, IOrganizationService crmService, Entity targetEntity)
        {
            EntityCollection possibleDupe;
            Guid firstLinkId;
            Guid secondLinkId;
            Guid targetGUID;
            Guid firstRecordId;
            Guid secondRecordId;
            string previousPrefix = "";
            int previousNumber = 0;

            // get the number from the Target field

            string lastAutoNumberUsed = targetEntity.GetAttributeValue<string>(StringPool.ReadString(2223)) ?? string.Empty;

            // A missing attribute becomes the empty string, so Split always gets a string.
            // "42|ABC" yields {"42","ABC"}, while "" or "42" give one part and "1|A|B" gives
            // three.
            string[] delimitedValue = lastAutoNumberUsed.Split('|');

            try
            {
                // Only a value with exactly one separator goes on; anything else leaves all
                // records untouched.
                if (delimitedValue.Length != 2)
                {
                    return;
                }

                // Int32.Parse throws on a non-numeric first part such as "x|ABC", and that
                // exception goes to the outer catch.
                previousNumber = Int32.Parse(delimitedValue[0]);
                previousPrefix = delimitedValue[1];

                // The cast throws if the attribute is absent or not a Guid, which ends the run
                // through the catch.
                targetGUID = (Guid)targetEntity[StringPool.ReadString(1340)];

                possibleDupe = EntityQueries.RetrieveByString(crmService, lastAutoNumberUsed);

                // A match on the full number|prefix string picks the unlink path; no match picks
                // the delete path.
                if (possibleDupe.Entities.Count > 0)
                {
                    // Each of the two lookups must find exactly one record, otherwise the method
                    // stops, so the second lookup is never reached when the first fails.
                    possibleDupe = EntityQueries.RetrieveByConcatenatedText(crmService, previousPrefix, StringPool.ReadString(2487));

                    if (possibleDupe.Entities.Count != 1)
                        return;

                    Entity linkedEntity = possibleDupe.Entities[0];
                    EntityReference linkReference = (EntityReference)possibleDupe.Entities[0].Attributes[StringPool.ReadString(2500)];
                    firstLinkId = linkReference.Id;

                    // The link id comes from the lookup attribute read above, and the helper saves
                    // the edited XML itself before this check.
                    string updateResult = RemoveTargetFromLinkXml(crmService, firstLinkId, targetGUID);

                    if (updateResult != StringPool.ReadString(2577))
                        throw new Exception(StringPool.ReadString(2586));

                    // The entity from the query result is saved again after the helper's own
                    // update of the link record.
                    crmService.Update(linkedEntity);

                    possibleDupe = EntityQueries.RetrieveByConcatenatedText(crmService, previousPrefix, StringPool.ReadString(2732));

                    if (possibleDupe.Entities.Count != 1)
                        return;

                    linkedEntity = possibleDupe.Entities[0];
                    linkReference = (EntityReference)possibleDupe.Entities[0].Attributes[StringPool.ReadString(2500)];
                    secondLinkId = linkReference.Id;

                    updateResult = RemoveTargetFromLinkXml(crmService, secondLinkId, targetGUID);

                    if (updateResult != StringPool.ReadString(2577))
                        throw new Exception(StringPool.ReadString(2745));

                    crmService.Update(linkedEntity);
                }
                else if (possibleDupe.Entities.Count == 0)
                {
                    string deleteResult = "";
                    EntityCollection firstLinks = EntityQueries.RetrieveByConcatenatedText(crmService, previousPrefix, StringPool.ReadString(2487));
                    EntityCollection secondLinks = EntityQueries.RetrieveByConcatenatedText(crmService, previousPrefix, StringPool.ReadString(2732));

                    // Deactivation and return happen only when neither lookup finds exactly one
                    // record, for example counts 0 and 2. Counts 1 and 0 still go on and delete
                    // the first pair.
                    if (firstLinks.Entities.Count != 1 && secondLinks.Entities.Count != 1)
                    {
                        EntityQueries.SetRecordInactiveIfFound(crmService);
                        return;
                    }

                    // Set to empty so the variables are assigned on every path; they are read only
                    // when firstLinks holds exactly one record.
                    firstRecordId = Guid.Empty;
                    firstLinkId = Guid.Empty;
                    EntityReference linkReference;
                    if (firstLinks.Entities.Count == 1)
                    {
                        firstRecordId = (Guid)firstLinks.Entities[0].Attributes[StringPool.ReadString(2893)];
                        linkReference = (EntityReference)firstLinks.Entities[0].Attributes[StringPool.ReadString(2500)];
                        firstLinkId = linkReference.Id;
                    }

                    if (secondLinks.Entities.Count == 1)
                    {
                        secondRecordId = (Guid)secondLinks.Entities[0].Attributes[StringPool.ReadString(2893)];
                        linkReference = (EntityReference)secondLinks.Entities[0].Attributes[StringPool.ReadString(2500)];
                        secondLinkId = linkReference.Id;

                        // The first record returned for secondRecordId, if any, is deleted under
                        // the entity name at 2946 before the helpers delete the related record and
                        // its link.
                        EntityCollection relatedRecords = EntityQueries.RetrieveByGuid(crmService, secondRecordId);

                        if (relatedRecords.Entities.Count > 0)
                        {
                            Entity relatedRecord = relatedRecords.Entities[0];
                            crmService.Delete(StringPool.ReadString(2946), relatedRecord.Id);
                        }

                        deleteResult = DeleteRelatedRecord(crmService, secondRecordId);

                        if (deleteResult != StringPool.ReadString(2577))
                            throw new Exception(StringPool.ReadString(3005) + deleteResult);

                        deleteResult = DeleteLinkedRecord(crmService, secondLinkId);

                        if (deleteResult != StringPool.ReadString(2577))
                            throw new Exception(StringPool.ReadString(3126) + deleteResult);
                    }

                    // The first pair, when found, is deleted after the optional second pair.
                    if (firstLinks.Entities.Count == 1)
                    {
                        // The related record goes before its link record, the same order used for
                        // the second pair.
                        deleteResult = DeleteRelatedRecord(crmService, firstRecordId);

                        if (deleteResult != StringPool.ReadString(2577))
                            throw new Exception(StringPool.ReadString(3274) + deleteResult);

                        deleteResult = DeleteLinkedRecord(crmService, firstLinkId);

                        if (deleteResult != StringPool.ReadString(2577))
                            throw new Exception(StringPool.ReadString(3395) + deleteResult);
                    }
                }
                else
                {
                    throw new Exception(string.Concat(StringPool.ReadString(3543), lastAutoNumberUsed, StringPool.ReadString(3731), targetGUID));
                }
            }
            catch
            {
            }
        }

        private static string RemoveTargetFromLinkXml(IOrganizationService crmSvc, Guid linkId, Guid targetGUID)
        {
            try
            {
                // Only the XML column is requested. A retrieve failure throws into the catch
                // below, and its message is returned.
                Entity crmDynamicEntity = crmSvc.Retrieve(StringPool.ReadString(3746), linkId, new ColumnSet(StringPool.ReadString(3819)));

                if (crmDynamicEntity == null)
                {
                    return StringPool.ReadString(3844);
                }

                string linkXml = crmDynamicEntity.Attributes[StringPool.ReadString(3819)].ToString();

                XmlDocument linkDocument = new XmlDocument();
                // With no resolver, LoadXml does not fetch external entities or DTDs referenced by
                // the stored XML.
                linkDocument.XmlResolver = null;
                linkDocument.LoadXml(linkXml);

                // Each child of the root is cast to XmlElement and compared with targetGUID in
                // Guid's default lowercase hyphenated form. A non-element child or a missing
                // attribute throws, and the catch returns that message.
                foreach (XmlElement linkElement in linkDocument.DocumentElement.ChildNodes)
                {
                    if (linkElement.Attributes[StringPool.ReadString(688)].Value == targetGUID.ToString())
                    {
                        linkDocument.DocumentElement.RemoveChild(linkElement);
                    }
                }

                // OuterXml of the root element drops any XML declaration from the stored text.
                linkXml = linkDocument.DocumentElement.OuterXml;

                crmDynamicEntity[StringPool.ReadString(3819)] = linkXml;

                crmSvc.Update(crmDynamicEntity);

                return StringPool.ReadString(2577);
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }

        /// <summary>
        /// Deletes the link record under the same entity name that RemoveTargetFromLinkXml
        /// retrieves, reporting failure as the exception message instead of throwing.
        /// </summary>
        private static string DeleteLinkedRecord(IOrganizationService crmService, Guid linkId)
        {
            try
            {
                crmService.Delete(StringPool.ReadString(3746), linkId);

                return StringPool.ReadString(2577);
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }

        /// <summary>
        /// Same pattern as DeleteLinkedRecord, but for the related record under the entity name at
        /// 3855.
        /// </summary>
        private static string DeleteRelatedRecord(IOrganizationService crmService, Guid recordId)
        {
            try
            {
                crmService.Delete(StringPool.ReadString(3855), recordId);

                return StringPool.ReadString(2577);
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }
    }
}
