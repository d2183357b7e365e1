/*
 * Provides static helpers for Dataverse plugin-style code: JSON conversion with
 * DataContractJsonSerializer, flattening an exception chain into text, and RetrieveMultiple
 * queries. TryParseJSON returns a Result<T> rather than throwing, while ToObjectFromJSON lets
 * serializer exceptions propagate. GetServerURL reads the url column of one organization record
 * and rethrows after tracing. The GetCollectionOfEntities overloads build a single-filter query
 * and return null instead of an empty collection when nothing matches.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public static class Utility
    {
        /// <summary>
        /// Get the error message of the inner exceptions
        /// </summary>
        public static string GetExceptionMessage(Exception exception)
        {
            string line = string.Empty;
            StringBuilder exceptionMessage = new StringBuilder();
            // Walks the InnerException chain from outermost to innermost, appending each message
            // and then its stack trace on separate lines. For example, a wrapper around an inner
            // error yields four lines in that order.
            while (exception != null)
            {
                exceptionMessage.Append(line);

                // Start at the top-level exception so exceptionMessage is in order Outermost -> Innermost.
                exceptionMessage.AppendLine(exception.Message);
                exceptionMessage.AppendLine(exception.StackTrace);

                // Load next innerException message for possible recursion.
                exception = exception.InnerException;
                line = "";
            }

            // A null argument skips the loop and yields an empty string.
            return exceptionMessage.ToString();
        }

        /// <summary>
        /// To parse the json into object
        /// </summary>
        public static T ToObjectFromJSON<T>(string json)
        {
            // The text is encoded as UTF-16 little-endian bytes, which the JSON reader detects on
            // its own. A null json makes GetBytes throw before any parsing starts.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(stream);
            }
        }

        /// <summary>
        /// To convert the object into json string
        /// </summary>
        public static string ToJSONString(Object T)
        {
            // Serializes by the runtime type from GetType(), so a derived object is written with
            // its own members. A null argument throws at GetType.
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(T.GetType());
            ser.WriteObject(stream, T);
            // Rewinds the stream after writing; without this, ReadToEnd would start at the end and
            // return an empty string. The reader decodes with UTF-8, which is the serializer's
            // default output encoding.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Parses like ToObjectFromJSON but catches every exception, returning Success false, the
        /// exception message and Data left at default(T).
        /// </summary>
        public static Result<T> TryParseJSON<T>(string json, ITracingService tracer)
        {
            Result<T> result = new Result<T>();
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                    result.Data = (T)ser.ReadObject(stream);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack, goes only to the trace; the caller
                // sees ex.Message alone.
                tracer.Trace("Error {0}", ex.ToString());
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Gets the home URL of the organization.
        /// </summary>
        public static string GetServerURL(IOrganizationService service, ITracingService tracer)
        {
            string RetValue = string.Empty;

            try
            {
                QueryExpression query = new QueryExpression()
                {
                    EntityName = "organization",
                    ColumnSet = new ColumnSet("organizationid", "url"),
                    Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression()
                            {
                                Conditions =
                                {
                                    new ConditionExpression("organizationid", ConditionOperator.Equal, StringResources.StringResolver.GetString(180)),
                                }
                            }
                        }
                    }
                };

                // Takes the first row without checking the count: an empty result makes
                // Entities[0] throw. If the row lacks a url attribute, the indexer throws as well.
                // Both cases reach the catch below.
                RetValue = service.RetrieveMultiple(query).Entities[0].Attributes["url"].ToString();
            }
            catch (Exception x)
            {
                tracer.Trace(string.Format("Failed in GetServerURL {0}", x.ToString()));
                // Rethrows with "throw;" so the original stack trace is kept after tracing.
                throw;
            }
            return RetValue;
        }

        public static EntityCollection GetCollectionOfEntities(IOrganizationService service,
            ColumnSet columnSet, string entityName, ConditionExpression expression, ITracingService tracer)
        {
            EntityCollection entityCollection = new EntityCollection();
            // Builds one filter holding the single given condition on the named entity, returning
            // only the requested columns.
            QueryExpression query = new QueryExpression()
            {
                EntityName = entityName,
                ColumnSet = columnSet,
                Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression()
                            {
                                Conditions =
                                {
                                    expression
                                }
                            }
                        }
                    }
            };

            entityCollection = service.RetrieveMultiple(query);
            // A query with no matches returns null rather than the empty collection, so every
            // caller must null-check the result.
            if (entityCollection.Entities.Count <= 0)
                return null;
            else
                return entityCollection;
        }

        public static EntityCollection GetCollectionOfEntities(IOrganizationService service,
            ColumnSet columnSet, string entityName, ConditionExpression expression, ConditionExpression expression1, ITracingService tracer)
        {
            EntityCollection entityCollection = new EntityCollection();
            QueryExpression query = new QueryExpression()
            {
                EntityName = entityName,
                ColumnSet = columnSet,
                Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression()
                            {
                                // A new FilterExpression defaults to the And operator, so rows
                                // must satisfy both conditions to be returned.
                                Conditions =
                                {
                                    expression,expression1
                                }
                            }
                        }
                    }
            };

            entityCollection = service.RetrieveMultiple(query);
            if (entityCollection.Entities.Count <= 0)
                return null;
            else
                return entityCollection;
        }
    }
}
