/*
 * Shared helpers for plugin code: flattening exception chains to text, converting objects to and
 * from JSON with DataContractJsonSerializer, reading the secure configuration text linked from the
 * organization record, and running simple AND-filtered queries. The JSON readers feed UTF-16 bytes
 * to the serializer; TryParseJSON is the variant that reports failure in a Result instead of
 * throwing. The query helpers return null rather than an empty collection when nothing matches.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public static class Utility
    {
        public static string GetExceptionMessage(Exception exception)
        {
            // Pad stays empty for the outermost exception and becomes a single dash for every
            // inner one, e.g. outer "A" over inner "B" gives "A", its stack, "-B", its stack; a
            // null exception yields an empty string.
            string pad = "";
            var sb = new StringBuilder();
            while (exception != null)
            {
                sb.Append(pad).AppendLine(exception.Message);
                sb.AppendLine(exception.StackTrace);
                pad = "-";
                exception = exception.InnerException;
            }
            return sb.ToString();
        }

        public static T ToObjectFromJSON<T>(string json)
        {
            // Throws on malformed JSON or a null string; TryParseJSON is the form that does not
            // let the failure escape.
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }

        public static string ToJSONString(object T)
        {
            var ms = new MemoryStream();
            // Uses the runtime type of the argument, so a derived object is written with its own
            // members; a null argument throws here.
            var js = new DataContractJsonSerializer(T.GetType());
            js.WriteObject(ms, T);
            // Rewinds after writing so the reader starts at the first byte; the serializer writes
            // UTF-8, which the reader decodes by default.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            return sr.ReadToEnd();
        }

        public static Result<T> TryParseJSON<T>(string json, ITracingService tracer)
        {
            var result = new Result<T>();
            try
            {
                using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    var jser = new DataContractJsonSerializer(typeof(T));
                    result.Data = (T)jser.ReadObject(ms);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                // Parse failures end here: traced in full, returned with Success false and the
                // exception message, and Data left at its default.
                tracer.Trace("Method TryParseJSON: {0}", ex.ToString());
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        public static string GetServerURL(IOrganizationService service, ITracingService tracer)
        {
            string result = string.Empty;
            try
            {
                // Takes organization records whose name is not null; only the first is used, and
                // its secure-config lookup decides what is read.
                QueryExpression queryOrgURL = new QueryExpression
                {
                    EntityName = "organization",
                    ColumnSet = new ColumnSet("name", "sdkmessageprocessingstepsecureconfigid"),
                    Criteria = new FilterExpression
                    {
                        Filters =
                    {
                        new FilterExpression
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                            {
                                new ConditionExpression("name", ConditionOperator.NotNull)
                            }
                        }
                    }
                    }
                };

                // With no organization record, Entities[0] throws, which is traced and rethrown
                // below.
                var configRef = service.RetrieveMultiple(queryOrgURL).Entities[0].GetAttributeValue<EntityReference>("sdkmessageprocessingstepsecureconfigid");
                // Without a lookup, or with a null secureconfig value, the method returns an empty
                // string.
                if (configRef != null)
                    result = service.Retrieve(configRef.LogicalName, configRef.Id, new ColumnSet("secureconfig")).GetAttributeValue<string>("secureconfig") ?? string.Empty;
            }
            catch (Exception ex)
            {
                tracer.Trace(string.Format("Method GetServerURL: {0}", ex.ToString()));
                // Bare throw keeps the original stack trace after tracing.
                throw;
            }
            return result;
        }

        /// <summary>
        /// Generic method that accepts a Condition Expression and outputs an EntityCollection
        /// </summary>
        /// <param name="service"></param>
        /// <param name="columnSet">What columns to return back in each entity</param>
        /// <param name="entityName">CRM Entity to search</param>
        /// <param name="expression">Query expression</param>
        /// <param name="tracer">Tracer (IPlugingExecutionContext)serviceProvider.Get(typeof(ITracingService)) as ITracingService</param>
        /// <returns></returns>
        public static EntityCollection GetCollectionOfEntities(IOrganizationService service, ColumnSet columnSet, string entityName, ConditionExpression expression, ITracingService tracer)
        {
            // Replaced by the query result; only the first page RetrieveMultiple returns is seen,
            // with no paging.
            EntityCollection entityCollection = new EntityCollection();
            QueryExpression queryEntity = new QueryExpression
            {
                EntityName = entityName,
                ColumnSet = columnSet,
                Criteria = new FilterExpression
                {
                    Filters =
                {
                    new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            expression
                        }
                    }
                }
                }
            };

            entityCollection = service.RetrieveMultiple(queryEntity);
            // Callers must check for null: no match gives null, not an empty collection.
            if (entityCollection.Entities.Count <= 0)
                return null;
            else
                return entityCollection;
        }

        /// <summary>
        /// Extender version of GetCollectionOfEntities(). Accepts 2 Condition Expressions
        /// </summary>
        /// <param name="service"></param>
        /// <param name="columnSet"></param>
        /// <param name="entityName"></param>
        /// <param name="expression"></param>
        /// <param name="expression1"></param>
        /// <param name="tracer"></param>
        /// <returns></returns>
        public static EntityCollection GetCollectionOfEntities(IOrganizationService service, ColumnSet columnSet, string entityName, ConditionExpression expression, ConditionExpression expression1, ITracingService tracer)
        {
            EntityCollection entityCollection = new EntityCollection();
            QueryExpression queryEntity = new QueryExpression
            {
                EntityName = entityName,
                ColumnSet = columnSet,
                Criteria = new FilterExpression
                {
                    Filters =
                {
                    new FilterExpression
                    {
                        // Both conditions must match for a record to be returned.
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            expression,
                            expression1 //another condition
                        }
                    }
                }
                }
            };

            entityCollection = service.RetrieveMultiple(queryEntity);
            // Same null-on-no-match rule as the single-condition overload.
            if (entityCollection.Entities.Count <= 0)
                return null;
            else
                return entityCollection;
        }
    }
}
