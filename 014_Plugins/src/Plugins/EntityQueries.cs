/*
 * Static query helpers over the Microsoft.Xrm.Sdk organization service. Each Retrieve method
 * builds a QueryExpression whose entity, columns and fixed compare values are read from StringPool
 * by number, adds its conditions, and returns the EntityCollection from one RetrieveMultiple call.
 * Conditions in one query are ANDed, which is the default for a criteria filter. No method sets
 * paging, so each returns only the service's first page of matches. The class holds no state: the
 * caller supplies the service and owns any client it gets back.
 */
using System;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Plugins
{
    internal static class EntityQueries
    {
        /// <summary>
        /// Returns records of the pooled entity where both pooled attributes equal the given
        /// strings, so only rows matching both name and value come back. No match gives an empty
        /// collection, not null.
        /// </summary>
        public static EntityCollection RetrieveByTwoStrings(IOrganizationService service, string name, string value)
        {
            var query = new QueryExpression(StringPool.ReadString(1299))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(2223), StringPool.ReadString(2349)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(2223), ConditionOperator.Equal, name),
                                    new ConditionExpression(StringPool.ReadString(2349), ConditionOperator.Equal, value)
                                }
                        }
                };
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Filters on the same name attribute but leaves out the record whose pooled id attribute
        /// equals excludedId. For a given record, this returns only the other rows that share its
        /// name.
        /// </summary>
        public static EntityCollection RetrieveByStringAndId(IOrganizationService service, string name, Guid excludedId)
        {
            var query = new QueryExpression(StringPool.ReadString(1299))
            {
                ColumnSet = new ColumnSet(StringPool.ReadString(2223), StringPool.ReadString(2349), StringPool.ReadString(1340)),
                Criteria =
                    {
                        Conditions =
                            {
                                new ConditionExpression(StringPool.ReadString(2223), ConditionOperator.Equal, name),
                                new ConditionExpression(StringPool.ReadString(1340), ConditionOperator.NotEqual, excludedId)
                            }
                    }
            };
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Uses the same entity and columns as the previous method but has no exclusion, so any
        /// record that matches by name is returned along with the others.
        /// </summary>
        public static EntityCollection RetrieveByString(IOrganizationService service, string name)
        {
            var query = new QueryExpression(StringPool.ReadString(1299))
            {
                ColumnSet = new ColumnSet(StringPool.ReadString(2223), StringPool.ReadString(2349), StringPool.ReadString(1340)),
                Criteria =
                    {
                        Conditions =
                            {
                                new ConditionExpression(StringPool.ReadString(2223), ConditionOperator.Equal, name)
                            }
                    }
            };
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Takes no input beyond the service: the filter value is a fixed pooled string, so every
        /// call runs the same query. Only the two pooled columns are loaded, and other attributes
        /// are absent from the returned entities.
        /// </summary>
        public static EntityCollection RetrieveByFixedNameAndStatus(IOrganizationService service)
        {
            var query = new QueryExpression(StringPool.ReadString(5269))
            {
                ColumnSet = new ColumnSet(StringPool.ReadString(5244), StringPool.ReadString(7331)),
                Criteria =
                    {
                        Conditions =
                            {
                                new ConditionExpression(StringPool.ReadString(7331), ConditionOperator.Equal, StringPool.ReadString(7348))
                            }
                    }
            };
            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Uses the same entity, columns and filter attribute as RetrieveByFixedCodeTwo. Only the
        /// pooled compare value differs between the two methods.
        /// </summary>
        public static EntityCollection RetrieveByFixedCodeOne(IOrganizationService service)
        {
            var query = new QueryExpression(StringPool.ReadString(5324))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(5299), StringPool.ReadString(713)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(713), ConditionOperator.Equal, StringPool.ReadString(1044))
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        public static EntityCollection RetrieveByFixedCodeTwo(IOrganizationService service)
        {
            var query = new QueryExpression(StringPool.ReadString(5324))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(5299), StringPool.ReadString(713)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(713), ConditionOperator.Equal, StringPool.ReadString(791))
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// The id is compared as its default string form (lowercase and hyphenated), while number
        /// is passed as an int. A row is returned only when both conditions hold.
        /// </summary>
        public static EntityCollection RetrieveByIdAndNumber(IOrganizationService service, Guid id, int number)
        {
            var query = new QueryExpression(StringPool.ReadString(5432))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(5299), StringPool.ReadString(7482), StringPool.ReadString(5395)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(5299), ConditionOperator.Equal, id.ToString()),
                                    new ConditionExpression(StringPool.ReadString(7482), ConditionOperator.Equal, number)
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// As in the previous method, the id goes in as its string form. The result may hold zero,
        /// one or several rows, and the caller must pick from the collection.
        /// </summary>
        public static EntityCollection RetrieveByGuid(IOrganizationService service, Guid id)
        {
            var query = new QueryExpression(StringPool.ReadString(2946))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(7525), StringPool.ReadString(2893)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(2893), ConditionOperator.Equal, id.ToString())
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        public static EntityCollection RetrieveByConcatenatedText(IOrganizationService service, string suffix, string prefix)
        {
            // Builds the compare value as pooled text, then prefix, then more pooled text, then
            // suffix. Note that suffix is declared first but lands last: with prefix "a" and
            // suffix "b", the value is pooled1 + "a" + pooled2 + "b". A null argument concatenates
            // as an empty string.
            var value = StringPool.ReadString(7588) + prefix + StringPool.ReadString(7738) + suffix;
            var query = new QueryExpression(StringPool.ReadString(3855))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(2500), StringPool.ReadString(713), StringPool.ReadString(2893)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(713), ConditionOperator.Equal, value)
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Runs a fixed query with no caller input. The filter attribute is one of the two columns
        /// loaded, so each returned entity carries the matched value.
        /// </summary>
        public static EntityCollection RetrieveByFixedPair(IOrganizationService service)
        {
            var query = new QueryExpression(StringPool.ReadString(1117))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(1203), StringPool.ReadString(1184)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(1184), ConditionOperator.Equal, StringPool.ReadString(7747))
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        public static EntityCollection RetrieveByFixedValue(IOrganizationService service)
        {
            // Like the other fixed queries, this repeats the same request on every call, so
            // callers that need the result more than once can reuse the collection.
            var query = new QueryExpression(StringPool.ReadString(7762))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(5465), StringPool.ReadString(1247)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(1247), ConditionOperator.Equal, StringPool.ReadString(1268))
                                }
                        }
                };

            return service.RetrieveMultiple(query);
        }

        public static AutoNumberClient CreateAutoNumberClient()
        {
            // Transport security means the channel runs over HTTPS, so the pooled endpoint must
            // use an https address. Setting both size limits to int.MaxValue lifts the default 64
            // KB cap on received messages. A send that gets no reply within two minutes times out.
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
                {
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxBufferPoolSize = int.MaxValue,
                    SendTimeout = TimeSpan.FromMinutes(2)
                };
            // A new client is built on every call. Nothing here opens, closes or disposes it, so
            // that falls to the caller.
            return new AutoNumberClient(binding, new EndpointAddress(StringPool.ReadString(7779)));
        }

        /// <summary>
        /// Acts only when the first query finds no records of the pooled entity. In that case, if
        /// exactly one record of a second entity matches a pooled value, it sets that record's
        /// state to 1 with status -1.
        /// </summary>
        public static void SetRecordInactiveIfFound(IOrganizationService service)
        {
            var existingQuery = new QueryExpression(StringPool.ReadString(1299))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(1340))
                };

            // Only the id column is loaded because the count is all that matters here. Any
            // existing record ends the method without a change.
            var existing = service.RetrieveMultiple(existingQuery);
            if (existing.Entities.Count != 0)
                return;

            var solutionQuery = new QueryExpression(StringPool.ReadString(3855))
                {
                    ColumnSet = new ColumnSet(StringPool.ReadString(6082), StringPool.ReadString(713), StringPool.ReadString(2893)),
                    Criteria =
                        {
                            Conditions =
                                {
                                    new ConditionExpression(StringPool.ReadString(713), ConditionOperator.Equal, StringPool.ReadString(6103))
                                }
                        }
                };

            var results = service.RetrieveMultiple(solutionQuery);
            // Zero matches and several matches both leave everything unchanged, so the state
            // change only ever applies to a single record.
            if (results.Entities.Count != 1)
                return;

            var solution = results.Entities[0];
            // A status of -1 asks the platform to use the default status reason for the requested
            // state.
            var sReq = new SetStateRequest
                {
                    EntityMoniker = new EntityReference(solution.LogicalName, solution.Id),
                    State = new OptionSetValue(1),
                    Status = new OptionSetValue(-1)
                };
            // Errors are not caught here: a failing SetStateRequest surfaces as an exception to
            // the caller, after both queries have already run.
            service.Execute(sReq);
        }
    }
}
