/*
 * Loads a user's calendar activities from a Dynamics organization service and turns each record
 * into a ResultItem whose start and end are shifted into the user's time zone. RunQuery first
 * resolves the user's time zone standard name into TimeTypeString, which every later date
 * conversion reads. It then either reloads one known record by id or runs one query per requested
 * activity type, using a filter built from the same QueryParameters. Appointments are read through
 * scheduledstart, scheduledend and statuscode, while every other type uses actualstart, actualend
 * and statecode, in both the filters and the copied fields. Each run replaces Results with a new
 * list.
 */
namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Use it by constructing with the query parameters, the user id and a service, then calling
    /// RunQuery and reading Results; the other members serve that call.
    /// </summary>
    public class SearchEvents
    {
        /// <summary>
        /// Read by RunQuery and, through this.parameters, by BuildCustomFilterExpression for the
        /// dates, Filter, EntityId and GetToday.
        /// </summary>
        QueryParameters parameters;
        IOrganizationService service;

        public SearchEvents(QueryParameters queryParameters, Guid userId, IOrganizationService service)
        {
            this.parameters = queryParameters;
            this.service = service;
            // Identifies the user whose settings and time zone are looked up; the owner filter
            // "three" does not use it and goes by the service's own user instead.
            this.userId = userId;
        }

        /// <summary>
        /// Null until RunQuery runs; each run assigns a fresh list, so items from an earlier run
        /// never carry over.
        /// </summary>
        public List<ResultItem> Results { get; private set; }
        public bool MoreRecords { get; private set; }
        public string PagingCookie { get; private set; }
        public int TotalRecordCount { get; private set; }
        public bool TotalRecordCountLimitExceeded { get; private set; }

        /// <summary>
        /// Filled only by GetUserTimeZoneCodes, and only when the user record carries the column;
        /// otherwise it stays null.
        /// </summary>
        int? userWindowsTimeZoneCode;
        /// <summary>
        /// Read by the one-argument GetLocalTime through .Value, which throws
        /// InvalidOperationException while the field is still null.
        /// </summary>
        int? userTimeZoneCode;
        Guid userId;
        /// <summary>
        /// Set at the start of RunQuery and passed to the two-argument GetLocalTime for every start
        /// and end value.
        /// </summary>
        private string TimeTypeString = string.Empty;

        /// <summary>
        /// The numbers match the integer CalView passed in QueryParameters; totalRecordsOnKeySet
        /// compares against them to choose a page size.
        /// </summary>
        private enum CalendarView
        {
            Day = 1,
            Week = 2,
            Month = 3
        }

        /// <summary>
        /// Entry point that decides between the single-record path and the search path after the
        /// time zone name is known.
        /// </summary>
        public void RunQuery()
        {
            #region runQuery

            // Must come first because both branches convert dates with this name; a failure inside
            // surfaces as an Exception with a prefixed message and stops the run before Results is
            // assigned.
            TimeTypeString = GetStandardTimeName(service, userId);

            // A record id with no Filter means one known record is reloaded; any Filter value
            // sends the request to the search, where the "user", "team" and "account" filters
            // reuse EntityId as the owner or regarding id.
            if (!string.IsNullOrWhiteSpace(parameters.EntityId) && string.IsNullOrWhiteSpace(parameters.Filter))
            {
                GetAndCompileCurrentEntity();
            }
            else
            {
                SearchActivities();
            }
            #endregion

        }

        // Retrieves the records of every requested activity type that match the filters
        private void SearchActivities()
        {
            #region SearchActivities

            Results = new List<ResultItem>();
            // Fetched once and stamped on every item; a date pattern "dd/MM/yyyy" and a time
            // pattern "HH:mm" arrive as "dd/MM/yyyy HH:mm".
            var dateFormat = GetUserDateFormat();
            // Activities holds comma-separated entity logical names; "appointment,phonecall"
            // yields two separate queries whose items are appended to the same list in that order.
            var activities = parameters.Activities.Split(',');
            // Day view gives 500, week view 1000, and any other value, month included, 2500.
            var pageSize = totalRecordsOnKeySet(parameters.CalView);

            foreach (var activity in activities)
            {
                var query = new QueryExpression();
                query.EntityName = activity;

                // Built per activity because appointments filter on different date and status
                // columns than the other types.
                var filter = BuildCustomFilterExpression(parameters, parameters.CalView, activity, "");
                if (filter != null)
                    query.Criteria = filter;

                // Asks the server to read without taking shared locks.
                query.NoLock = true;
                // A single request for page 1 is sent, so each activity type contributes at most
                // pageSize records; in week view that is up to 1000 phone calls and up to 1000
                // emails.
                query.PageInfo = new PagingInfo { Count = pageSize, PageNumber = 1 };

                // Only phone calls and emails request isalldayevent, and appointments request the
                // scheduled columns and statuscode because those feed the item fields below.
                if (activity == "phonecall" || activity == "email")
                {
                    query.ColumnSet.AddColumns(new string[] { "activityid", "activitytypecode", "subject", "description", "ownerid", "statecode", "actualstart", "isregularactivity", "regardingobjectid", "actualend", "scheduledstart", "scheduledend", "createdon", "modifiedon", "isalldayevent" });
                }
                else if (activity == "appointment")
                {
                    query.ColumnSet.AddColumns(new string[] { "activityid", "subject", "description", "statuscode", "statecode", "scheduledstart", "scheduledend", "createdon", "ownerid", "modifiedon" });
                }
                else
                {
                    query.ColumnSet.AddColumns(new string[] { "activityid", "activitytypecode", "subject", "description", "ownerid", "statecode", "actualstart", "isregularactivity", "regardingobjectid", "actualend", "scheduledstart", "scheduledend", "createdon", "modifiedon" });
                }

                var queryResult = service.RetrieveMultiple(query);

                //Empty results nothing to do
                if (queryResult == null)
                    continue;

                // These three choices mirror BuildCustomFilterExpression, so the columns the
                // records were filtered on are the ones copied into the item.
                var isAppointment = activity == "appointment";
                var startColumn = isAppointment ? "scheduledstart" : "actualstart";
                var endColumn = isAppointment ? "scheduledend" : "actualend";
                var statusColumn = isAppointment ? "statuscode" : "statecode";

                foreach (var entity in queryResult.Entities)
                {
                    ResultItem item = new ResultItem { Id = entity.Id };

                    // A missing subject gives a null Title, because GetStringValueOrDefault
                    // returns null for a null value.
                    item.Title = GetStringValueOrDefault(entity.GetAttributeValue<object>("subject"), "subject", entity);
                    // GetAttributeValue<DateTime> yields default(DateTime) for a missing column,
                    // which is not null once boxed, so ModifiedOn always gets text: the server's
                    // formatted value when present, otherwise Convert.ToString in the current
                    // culture.
                    item.ModifiedOn = GetStringValueOrDefault(entity.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", entity);

                    // The raw UTC value is shifted into the user's zone and written in round-trip
                    // form; 14:00 UTC for a user two hours ahead of UTC becomes 16:00. When no
                    // system zone matches TimeTypeString the UTC value is written as is.
                    item.Start = entity.Contains(startColumn) && entity.Attributes[startColumn] != null ? GetLocalTime((DateTime)entity.Attributes[startColumn], TimeTypeString).ToString("o") : string.Empty;
                    item.End = entity.Contains(endColumn) && entity.Attributes[endColumn] != null ? GetLocalTime((DateTime)entity.Attributes[endColumn], TimeTypeString).ToString("o") : string.Empty;

                    // Same column as Start, but kept as display text from the server's formatted
                    // values, with no time zone conversion done here.
                    item.SchStart = entity.Contains(startColumn) && entity.Attributes[startColumn] != null ? GetStringValueOrDefault(entity.GetAttributeValue<DateTime>(startColumn), startColumn, entity) : string.Empty;
                    item.SchEnd = entity.Contains(endColumn) && entity.Attributes[endColumn] != null ? GetStringValueOrDefault(entity.GetAttributeValue<DateTime>(endColumn), endColumn, entity) : string.Empty;

                    item.CreatedOn = GetStringValueOrDefault(entity.GetAttributeValue<DateTime>("createdon"), "createdon", entity);

                    if (isAppointment)
                    {
                        // Appointment queries do not request activitytypecode, so the type is
                        // fixed here and all-day is always false.
                        item.ActivityTypeCode = "appointment";
                        item.IsAllDayEvent = false;
                    }
                    else
                    {
                        item.ActivityTypeCode = entity.GetAttributeValue<string>("activitytypecode");
                        // Only phone call and email queries request isalldayevent, so every other
                        // non-appointment type ends up false.
                        item.IsAllDayEvent = entity.Attributes.Contains("isalldayevent") ? (bool)entity.Attributes["isalldayevent"] : false;
                    }

                    // A record without an owner gets Guid.Empty and an empty owner name.
                    item.OwnerId = entity.Contains("ownerid") ? ((EntityReference)entity.Attributes["ownerid"]).Id : Guid.Empty;
                    item.OwnerName = entity.Contains("ownerid") ? ((EntityReference)entity.Attributes["ownerid"]).Name : string.Empty;
                    // Holds the integer option value of statuscode for appointments and of
                    // statecode for the others, the same column the status filter matched.
                    item.status = entity.GetAttributeValue<OptionSetValue>(statusColumn).Value;
                    item.Deleted = false;
                    // Empty when the user settings lacked either the date or the time pattern, so
                    // the client receives either a full pattern or none.
                    item.DateStringFormat = dateFormat;

                    Results.Add(item);
                }
            }
            #endregion
        }

        private string ApplyDateFormat(string value, string dateFormat)
        {
            return value;
        }

        // Reads the user's date and time format from the user settings
        private string GetUserDateFormat()
        {
            #region GetUserDateFormat

            // Asks for all user settings columns, from which only the date and time patterns are
            // read below.
            var request = new RetrieveUserSettingsSystemUserRequest
            {
                ColumnSet = new ColumnSet { AllColumns = true },
                EntityId = userId
            };

            var response = (RetrieveUserSettingsSystemUserResponse)service.Execute(request);

            string dateFormat = response == null || response.Entity["dateformatstring"] == null ? string.Empty : response.Entity["dateformatstring"].ToString();
            string timeFormat = response == null || response.Entity["timeformatstring"] == null ? string.Empty : response.Entity["timeformatstring"].ToString();

            // Combined only when both parts are non-empty; if either is missing the whole result
            // is empty rather than half a pattern.
            dateFormat = dateFormat != string.Empty && timeFormat != string.Empty ? dateFormat + " " + timeFormat : string.Empty;

            return dateFormat;
            #endregion
        }

        // This method will override the query result and get just one item
        private void GetAndCompileCurrentEntity()
        {
            #region GetAndCompileCurrentEntity

            // At most one item is added: the record, a Deleted marker, or nothing if the retrieve
            // returns null.
            Results = new List<ResultItem>();
            string[] columns;
            // Same column sets as SearchActivities, so both paths can fill the same fields.
            if (parameters.EntityName == "phonecall" || parameters.EntityName == "email")
            {
                columns = new string[] { "activityid", "activitytypecode", "subject", "description", "ownerid", "statecode", "actualstart", "isregularactivity", "regardingobjectid", "actualend", "scheduledstart", "scheduledend", "createdon", "modifiedon", "isalldayevent" };

            }
            else if (parameters.EntityName == "appointment")
            {
                columns = new string[] { "activityid", "subject", "description", "statuscode", "statecode", "scheduledstart", "scheduledend", "createdon", "ownerid", "modifiedon" };
            }
            else
            {
                columns = new string[] { "activityid", "activitytypecode", "subject", "description", "ownerid", "statecode", "actualstart", "isregularactivity", "regardingobjectid", "actualend", "scheduledstart", "scheduledend", "createdon", "modifiedon" };
            }
            try
            {
                // EntityId is parsed with the Guid constructor; a malformed id throws
                // FormatException, whose message does not contain "does not exist", so the catch
                // below rethrows it.
                var result = service.Retrieve(parameters.EntityName, new Guid(parameters.EntityId.ToString()), new ColumnSet(columns));

                if (result != null)
                {
                    // Uses the scheduled times and statuscode; unlike the search path, neither
                    // branch here sets SchStart, SchEnd or DateStringFormat.
                    if (parameters.EntityName == "appointment")
                    {
                        Results.Add(new ResultItem
                        {
                            Id = result.Id,
                            Title = GetStringValueOrDefault(result.GetAttributeValue<object>("subject"), "subject", result),
                            ModifiedOn = GetStringValueOrDefault(result.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", result),

                            Start = result.Contains("scheduledstart") && result.Attributes["scheduledstart"] != null ? GetLocalTime((DateTime)result.Attributes["scheduledstart"], TimeTypeString).ToString("o") : string.Empty,
                            End = result.Contains("scheduledend") && result.Attributes["scheduledend"] != null ? GetLocalTime((DateTime)result.Attributes["scheduledend"], TimeTypeString).ToString("o") : string.Empty,

                            CreatedOn = GetStringValueOrDefault(result.GetAttributeValue<DateTime>("createdon"), "createdon", result),
                            ActivityTypeCode = parameters.EntityName,
                            IsAllDayEvent = false,
                            OwnerId = result.Contains("ownerid") ? ((EntityReference)result.Attributes["ownerid"]).Id : Guid.Empty,
                            OwnerName = result.Contains("ownerid") ? ((EntityReference)result.Attributes["ownerid"]).Name : string.Empty,
                            status = result.GetAttributeValue<OptionSetValue>("statuscode").Value,
                            Deleted = false
                        });

                    }
                    else
                    {
                        // Uses the actual times, the record's own activitytypecode and statecode;
                        // isalldayevent comes through Convert.ToBoolean and is requested only for
                        // phone calls and emails.
                        Results.Add(new ResultItem
                        {
                            Id = result.Id,
                            Title = GetStringValueOrDefault(result.GetAttributeValue<object>("subject"), "subject", result),
                            ModifiedOn = GetStringValueOrDefault(result.GetAttributeValue<DateTime>("modifiedon"), "modifiedon", result),

                            Start = result.Contains("actualstart") && result.Attributes["actualstart"] != null ? GetLocalTime((DateTime)result.Attributes["actualstart"], TimeTypeString).ToString("o") : string.Empty,
                            End = result.Contains("actualend") && result.Attributes["actualend"] != null ? GetLocalTime((DateTime)result.Attributes["actualend"], TimeTypeString).ToString("o") : string.Empty,

                            CreatedOn = GetStringValueOrDefault(result.GetAttributeValue<DateTime>("createdon"), "createdon", result),

                            ActivityTypeCode = result.GetAttributeValue<string>("activitytypecode"),
                            IsAllDayEvent = result.Contains("isalldayevent") ? Convert.ToBoolean(result.Attributes["isalldayevent"]) : false,
                            OwnerId = result.Contains("ownerid") ? ((EntityReference)result.Attributes["ownerid"]).Id : Guid.Empty,
                            OwnerName = result.Contains("ownerid") ? ((EntityReference)result.Attributes["ownerid"]).Name : string.Empty,
                            status = result.GetAttributeValue<OptionSetValue>("statecode").Value,
                            Deleted = false
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // A record that no longer exists is reported as one item marked Deleted with an
                // empty title, so the caller can drop it instead of receiving an error. The check
                // relies on the exception message text ("... With Id = ... Does Not Exist").
                if (e.Message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The id echoes the requested one, since no record came back to read it from.
                    Results.Add(new ResultItem { Id = new Guid(parameters.EntityId.ToString()), Title = string.Empty, Deleted = true });

                }
                else
                    throw;
            }
            #endregion

        }
        /// <summary>
        /// Unknown views, including 0, fall through to the largest size, 2500.
        /// </summary>
        private int totalRecordsOnKeySet(int CalView)
        {
            if (CalView == (int)CalendarView.Day)
                return 500;
            else if (CalView == (int)CalendarView.Week)
                return 1000;
            else
                return 2500;
        }
        /// <summary>
        /// Reads both time zone codes of the user into the nullable fields, leaving a field null
        /// when its column is absent; Entities[0] throws ArgumentOutOfRangeException when no
        /// systemuser matches userId.
        /// </summary>
        private void GetUserTimeZoneCodes()
        {
            #region GetUserTimeZoneCodes

            var userQuery = new QueryExpression("systemuser");

            userQuery.ColumnSet = new ColumnSet(("windowstimezonecode"), "timezonecode");

            userQuery.Criteria = new FilterExpression();
            userQuery.Criteria.Conditions.Add(new ConditionExpression("systemuserid", ConditionOperator.Equal, userId));

            var user = service.RetrieveMultiple(userQuery).Entities[0];

            if (user.Contains("timezonecode"))
                userTimeZoneCode = (int)user.Attributes["timezonecode"];

            if (user.Contains("windowstimezonecode"))
                userWindowsTimeZoneCode = (int)user.Attributes["windowstimezonecode"];
            #endregion
        }

        /// <summary>
        /// Needs userTimeZoneCode to be set beforehand, because .Value is read while building the
        /// request and throws on null.
        /// </summary>
        private string GetLocalTime(DateTime source)
        {
            #region GetLocalTime

            var request = new LocalTimeFromUtcTimeRequest
            {
                TimeZoneCode = userTimeZoneCode.Value,
                UtcTime = source.ToUniversalTime()
            };

            var response = (LocalTimeFromUtcTimeResponse)service.Execute(request);

            return source.ToString();
            #endregion
        }

        // Builds a custom FilterExpression based on the the parameters that are passed to the method
        private FilterExpression BuildCustomFilterExpression(QueryParameters parameters, int calview, string views_entityname, string filter_entity="")
        {
            #region BuildCustomFilterExpression

            // Defaults for every non-appointment type; only "appointment" switches to the
            // scheduled columns and statuscode.
            string startDateColumnName = "actualstart";
            string endDateColumnName = "actualend";
            string statusfieldname = "statecode";

            //what fields use this entities as a criteria
            if (views_entityname == "appointment")
            {
                startDateColumnName = "scheduledstart";
                endDateColumnName = "scheduledend";
                statusfieldname = "statuscode";
            }

            // Stays null only when parameters is null, and the caller then leaves the query
            // without criteria.
            FilterExpression entityFilter = null;

            // Create an entity filter if the query parameters is not null
            if (parameters != null)
            {
                ConditionExpression condition = null;

                // A new FilterExpression combines with And, so the status, date, owner or
                // regarding, and created-today parts must all hold at once.
                entityFilter = new FilterExpression();

                // Check for the status filter
                if (!string.IsNullOrWhiteSpace(parameters.Status))
                {
                    // "7_9" splits into 7 and 9; for appointments that gives In (0, 1, 2, 4, 5),
                    // for other types In (0, 3, 2). Convert.ToInt32 throws FormatException on a
                    // piece that is not a number.
                    var filters = parameters.Status.Split('_');

                    condition = new ConditionExpression
                    {
                        AttributeName = statusfieldname,
                        Operator = ConditionOperator.In
                    };

                    foreach (var filter in filters)
                    {
                        // Codes other than 7, 8 and 9 add no values, and a repeated code adds its
                        // values twice.
                        int typeNumber = Convert.ToInt32(filter);

                        if (views_entityname == "appointment")
                        {
                            if (typeNumber == 7)
                            {
                                condition.Values.Add(0);
                                condition.Values.Add(1);
                                condition.Values.Add(2);
                            }
                            if (typeNumber == 8)
                                condition.Values.Add(3);
                            if (typeNumber == 9)
                            {
                                condition.Values.Add(4);
                                condition.Values.Add(5);
                            }

                        }
                        else
                        {
                            if (typeNumber == 7)
                            {
                                condition.Values.Add(0);
                                condition.Values.Add(3);
                            }
                            if (typeNumber == 8)
                            {
                                condition.Values.Add(1);
                            }
                            if (typeNumber == 9)
                            {
                                condition.Values.Add(2);
                            }

                        }

                    }
                    entityFilter.Conditions.Add(condition);
                }

                // Check for date range (start & end date) filter
                if (!string.IsNullOrWhiteSpace(this.parameters.StartDate) && !string.IsNullOrWhiteSpace(this.parameters.EndDate))
                {
                    DateTime date;
                    var withinRange = new FilterExpression(LogicalOperator.And);
                    var startBetween = new FilterExpression(LogicalOperator.And);
                    var endBetween = new FilterExpression(LogicalOperator.And);
                    var spanningRange = new FilterExpression(LogicalOperator.And);

                    // If one date fails to parse, each group keeps only the other bound's
                    // condition; if neither parses every group stays empty and the check on
                    // finalOrFilter skips the date filter.
                    if (DateTime.TryParse(this.parameters.StartDate, out date))
                    {
                        // ToShortDateString uses the current culture, and the On-or-before/after
                        // operators compare by calendar day only, so times of day are ignored.
                        var day = date.ToShortDateString();

                        //Starts on or after the start date

                        withinRange.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = startDateColumnName,
                            Operator = ConditionOperator.OnOrAfter,
                            Values = { day }
                        });

                        startBetween.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = startDateColumnName,
                            Operator = ConditionOperator.OnOrAfter,
                            Values = { day }
                        });

                        //Ends on or after the start date

                        endBetween.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = endDateColumnName,
                            Operator = ConditionOperator.OnOrAfter,
                            Values = { day }
                        });

                        //Starts on or before the start date

                        spanningRange.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = startDateColumnName,
                            Operator = ConditionOperator.OnOrBefore,
                            Values = { day }
                        });
                    }
                    if (DateTime.TryParse(this.parameters.EndDate, out date))
                    {
                        var day = date.ToShortDateString();

                        //Ends on or before the end date

                        withinRange.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = endDateColumnName,
                            Operator = ConditionOperator.OnOrBefore,
                            Values = { day }
                        });

                        //Starts on or before the end date

                        startBetween.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = startDateColumnName,
                            Operator = ConditionOperator.OnOrBefore,
                            Values = { day }
                        });

                        //Ends on or before the end date

                        endBetween.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = endDateColumnName,
                            Operator = ConditionOperator.OnOrBefore,
                            Values = { day }
                        });

                        //Ends on or after the end date

                        spanningRange.Conditions.Add(new ConditionExpression
                        {
                            AttributeName = endDateColumnName,
                            Operator = ConditionOperator.OnOrAfter,
                            Values = { day }
                        });
                    }

                    // The four groups are ORed so that any overlap with the range matches: for a
                    // range from day 10 to day 12, an activity from day 9 to day 11 passes through
                    // endBetween, and one from day 8 to day 14 through spanningRange.
                    var finalOrFilter = new FilterExpression(LogicalOperator.Or);

                    if (withinRange.Conditions.Count > 0)
                        finalOrFilter.AddFilter(withinRange);

                    if (startBetween.Conditions.Count > 0)
                        finalOrFilter.AddFilter(startBetween);

                    if (endBetween.Conditions.Count > 0)
                        finalOrFilter.AddFilter(endBetween);

                    if (spanningRange.Conditions.Count > 0)
                        finalOrFilter.AddFilter(spanningRange);

                    if (finalOrFilter.Filters.Count > 0)
                        entityFilter.AddFilter(finalOrFilter);
                }

                // EqualUserId compares the owner with the user the organization service acts as,
                // not with the userId field.
                if (this.parameters.Filter == "three")
                {
                    var ownedByUserCondition = new ConditionExpression
                    {
                        AttributeName = "ownerid",
                        Operator = ConditionOperator.EqualUserId
                    };

                    entityFilter.Conditions.Add(ownedByUserCondition);
                }
                else if (this.parameters.Filter == "user" || this.parameters.Filter == "team")
                {
                    // The owner id is passed as the raw EntityId string.
                    condition = new ConditionExpression
                    {
                        AttributeName = "ownerid",
                        Operator = ConditionOperator.Equal,
                        Values = { this.parameters.EntityId }
                    };

                    entityFilter.Conditions.Add(condition);
                }
                else if (this.parameters.Filter == "account")
                {
                    // The Guid constructor throws FormatException here when EntityId is not a
                    // valid id, ending the search.
                    condition = new ConditionExpression
                    {
                        AttributeName = "regardingobjectid",
                        Operator = ConditionOperator.Equal,
                        Values = { new Guid(this.parameters.EntityId) }
                    };

                    entityFilter.Conditions.Add(condition);
                }

                // Added with And to everything else, so only records created today pass, whatever
                // their start and end.
                if (this.parameters.GetToday)
                {
                    var createdTodayCondition = new ConditionExpression
                    {
                        AttributeName = "createdon",
                        Operator = ConditionOperator.Today
                    };

                    entityFilter.Conditions.Add(createdTodayCondition);
                }
            }

            return entityFilter;
            #endregion
        }

        /// <summary>
        /// Returns null for a null value. Otherwise the server's formatted text wins; without it,
        /// an OptionSetValue 3 gives "3", a Money gives its decimal amount, an EntityReference
        /// gives its Name, and primitives go through Convert.ToString in the current culture.
        /// </summary>
        private string GetStringValueOrDefault(object attributeValue, string attributeName, Entity entity)
        {
            #region GetStringValueOrDefault
            string val = null;
            if (attributeValue != null)
            {
                if (entity.FormattedValues.ContainsKey(attributeName))
                {
                    val = entity.FormattedValues[attributeName];
                }

                if (val == null)
                {
                    // Strings, numbers, booleans and DateTime have their own TypeCode and take
                    // this branch; SDK types such as EntityReference, Money and OptionSetValue
                    // report TypeCode.Object and go to the type checks.
                    if (!Type.GetTypeCode(attributeValue.GetType()).Equals(TypeCode.Object))
                    {
                        val = Convert.ToString(attributeValue);
                    }
                    else
                    {
                        Type type = attributeValue.GetType();
                        if (type == typeof(EntityReference))
                        {
                            val = ((EntityReference)attributeValue).Name;
                        }
                        else if (type == typeof(Money))
                        {
                            val = Convert.ToString(((Money)attributeValue).Value);
                        }
                        else if (type == typeof(OptionSetValue))
                        {
                            val = Convert.ToString(((OptionSetValue)attributeValue).Value);
                        }
                        else if (type == typeof(DateTime))
                        {
                            DateTime dateValue = (DateTime)attributeValue;
                            val = dateValue.ToString("o");
                        }
                        else
                        {
                            val = attributeValue.ToString();
                        }
                    }
                }
            }

            return val;
            #endregion
        }
        // Retrieves the active calendar view definitions
        private Microsoft.Xrm.Sdk.EntityCollection GetViewEntities()
        {
            #region GetViewEntities

            // Any exception is swallowed and reported as null, while a successful fetch with no
            // rows returns an empty collection.
            EntityCollection views = null;

            try
            {
                string FetchView = @"
                <fetch mapping='logical'>
                  <entity name='ppds_calendarfetchxml'>
                    <attribute name='ppds_dventityid' />
                    <attribute name='ppds_dventityinternalid' />
                    <attribute name='ppds_dventitytype' />
                    <attribute name='ppds_dventityfetchxml' />
                    <filter>
                      <condition attribute='statecode' operator='eq' value='0' />
                    </filter>
                  </entity>
                </fetch>";

                views = service.RetrieveMultiple(new Microsoft.Xrm.Sdk.Query.FetchExpression(FetchView));

            }
            catch (Exception)
            {
                return null;
            }
            #endregion
            return views;
        }

        // Retrieves the standard name of the user's timezone
        public string GetStandardTimeName(IOrganizationService service, Guid userId)
        {
            #region GetStandardTimeName

            // Makes two lookups, first the user's timezonecode and then the timezonedefinition row
            // with that code, whose standardname is returned; it returns "" when the user is
            // missing, has no code, or the code has no definition.
            string standardTimeName = "";
            // -1 marks that no code was found, so the second lookup runs only for a code read from
            // the user.
            int WindowsTimeZoneCode = -1;

            try
            {

                QueryExpression SYSUSERTTM_TimeTypeQuery = new QueryExpression("systemuser");
                ConditionExpression SYSUSERTTM_TimeTypeQuery_condition = new ConditionExpression();
                SYSUSERTTM_TimeTypeQuery_condition.Operator = ConditionOperator.Equal;
                SYSUSERTTM_TimeTypeQuery_condition.AttributeName = "systemuserid";
                SYSUSERTTM_TimeTypeQuery_condition.Values.Add(userId);
                SYSUSERTTM_TimeTypeQuery.Criteria.AddCondition(SYSUSERTTM_TimeTypeQuery_condition);

                SYSUSERTTM_TimeTypeQuery.ColumnSet = new ColumnSet(new string[] { "timezonecode" });

                EntityCollection SYSUSERTTM_TimeZoneCollection = service.RetrieveMultiple(SYSUSERTTM_TimeTypeQuery);

                if ((SYSUSERTTM_TimeTypeQuery_condition != null) && SYSUSERTTM_TimeZoneCollection.Entities.Count > 0)
                {
                    Entity USER_TimeZoneEntity = SYSUSERTTM_TimeZoneCollection[0];
                    if (USER_TimeZoneEntity.Contains("timezonecode"))
                        WindowsTimeZoneCode = (int)USER_TimeZoneEntity.Attributes["timezonecode"];
                }

                if (WindowsTimeZoneCode >= 0)
                {
                    ConditionExpression VENTTM_TimeZoneCondition = new ConditionExpression();
                    VENTTM_TimeZoneCondition.Operator = ConditionOperator.Equal;
                    VENTTM_TimeZoneCondition.AttributeName = "timezonecode";
                    VENTTM_TimeZoneCondition.Values.Add(WindowsTimeZoneCode);

                    QueryExpression VENTTM_TimeZoneQuery = new QueryExpression("timezonedefinition");
                    VENTTM_TimeZoneQuery.Criteria.AddCondition(VENTTM_TimeZoneCondition);

                    VENTTM_TimeZoneQuery.ColumnSet = new ColumnSet("standardname");

                    // This standardname text is what the two-argument GetLocalTime later compares
                    // with each system zone's StandardName.
                    EntityCollection USER_TimeTypeCollection = service.RetrieveMultiple(VENTTM_TimeZoneQuery);

                    if (USER_TimeTypeCollection != null && USER_TimeTypeCollection.Entities.Count > 0)
                    {
                        Entity USER_TimeZoneTypeEntity = USER_TimeTypeCollection.Entities[0];
                        if (USER_TimeZoneTypeEntity.Contains("standardname"))
                            standardTimeName = USER_TimeZoneTypeEntity.Attributes["standardname"].ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in either lookup is rethrown as a plain Exception whose message
                // carries this prefix and the original message.
                string strMessage = "Error in GetStandardTimeName : " + e.Message;
                throw new Exception(strMessage);
            }
            #endregion

            return standardTimeName;
        }

        //C# implementation of GetLocalTimeFromUTCTime
        public DateTime GetLocalTime(DateTime UTCDateTime, string UserTimeZoneName)
        {
            #region GetLocalTime

            // Finds the system zone whose StandardName equals the given name, ignoring case
            // through ToUpper, and converts with the first match; for example 20:00 UTC becomes
            // 12:00 for a zone eight hours behind UTC.
            ReadOnlyCollection<TimeZoneInfo> tzCollection = TimeZoneInfo.GetSystemTimeZones();

            if (tzCollection != null && tzCollection.Count > 0)
            {
                List<TimeZoneInfo> currentDateSystemTimeZone =
                                             tzCollection.Where(p => (p.StandardName.ToUpper().Equals(UserTimeZoneName.ToUpper()))).ToList();

                if (currentDateSystemTimeZone != null && currentDateSystemTimeZone.Count > 0)
                {
                    // The match is looked up again by its Id, so the zone used is the registry
                    // entry for that id.
                    TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(currentDateSystemTimeZone[0].Id);

                    return TimeZoneInfo.ConvertTimeFromUtc(UTCDateTime, timeZone);
                }
            }
            #endregion

            // With no matching zone the input comes back unchanged, so callers then show UTC
            // times.
            return UTCDateTime;
        }

    }
}
