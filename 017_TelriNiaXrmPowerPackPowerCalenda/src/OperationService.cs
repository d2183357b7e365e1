using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    /// <summary>
    /// Serves the calendar's move, team and team-member requests for one user, all through the
    /// organization service it is given.
    /// </summary>
    public class OperationService
    {
        private IOrganizationService _service;
        private Guid _userId;

        public OperationService(IOrganizationService service, Guid userId)
        {
            _userId = userId;
            _service = service;
        }

        /// <summary>
        ///     Operation the Query
        /// </summary>
        /// <param name="readingDataQuery"></param>
        /// <returns></returns>
        public OperationResponse<string> OperationQuery(ReadingDataQuery readingDataQuery)
        {
            // Starts as a failure, so a missing record or missing dates return Success false with
            // no error message set.
            OperationResponse<string> op = new OperationResponse<string>() { Success = false };
            string EntityStartDate = Calendar.ENTITY_START_EVENT;
            string EntityEndDate = Calendar.ENTITY_END_EVENT;
            try
            {
                // Appointments keep their dates in different attributes from events, so both the
                // retrieve and the update must use the same pair chosen here.
                if (readingDataQuery.EntityName == Calendar.APPOINTMENT_ENTITY)
                {
                    EntityStartDate = Appointment.APPOINTMENT_ENTITY_START_DATE;
                    EntityEndDate = Appointment.ENTITY_END_DATE;
                }
                //get the entity by name and id            
                                               
                Entity entity = _service.Retrieve(readingDataQuery.EntityName, readingDataQuery.EntityId, new ColumnSet(EntityStartDate,EntityEndDate));

                //if entity is not null, continue with the logic
                if (entity != null)
                {

                    // A date is read only when the attribute is present and not null; if either is
                    // absent, nothing is updated.
                    DateTime? fromDate = entity.Contains(EntityStartDate) && entity.Attributes[EntityStartDate] != null
                                 ? (DateTime?)entity.Attributes[EntityStartDate] : null;
                    DateTime? toDate = entity.Contains(EntityEndDate) && entity.Attributes[EntityEndDate] != null
                                 ? (DateTime?)entity.Attributes[EntityEndDate] : null;
                    //check if both dates exisits and none of them are null                  
                    if (fromDate != null && toDate != null)
                    {
                        // from and to only shape the returned message; the values written to the
                        // record come from StartDate and EndDate below.
                        DateTime from = fromDate.Value;
                        DateTime to = toDate.Value;
                        //setting the seconds                   
                        from = from.AddSeconds(readingDataQuery.Seconds);
                        //setting the mins
                        from = from.AddMinutes(readingDataQuery.Mins);

                        //set the hours                   
                        from = from.AddHours(readingDataQuery.Hours);

                        //set the days
                        from = from.AddDays(readingDataQuery.Days);

                        //set the months                                  
                        from = from.AddMonths(readingDataQuery.Months);

                        //set the years            
                        from = from.AddYears(readingDataQuery.Year);

                        //setting the seconds                   
                        to = to.AddSeconds(readingDataQuery.Seconds);
                        //setting the mins
                        to = to.AddMinutes(readingDataQuery.Mins);

                        //set the hours                   
                        to = to.AddHours(readingDataQuery.Hours);

                        //set the days
                        to = to.AddDays(readingDataQuery.Days);

                        //set the months                                  
                        to = to.AddMonths(readingDataQuery.Months);

                        //set the years            
                        to = to.AddYears(readingDataQuery.Year);



                        // Create Entity and send to say is AllDay if that are only date
                        Entity answer = new Entity(entity.LogicalName);
                        // Only the id and the changed attributes are sent, so Update leaves the
                        // record's other fields untouched.
                        answer.Id = entity.Id;
                        // Only events and recurring appointment masters get the all-day flag
                        // written.
                        if (readingDataQuery.EntityName == Calendar.EVENT_ENTITY || readingDataQuery.EntityName == Calendar.RECURRING_APPOINTMENT_MASTER_ENTITY)
                            answer[Calendar.EVENT_ENTITY_ISALLDAY] = readingDataQuery.AllDay;
                        // Convert.ToDateTime parses with the server's current culture, so the
                        // client must send dates in a format that culture accepts.
                        if (!string.IsNullOrWhiteSpace(readingDataQuery.StartDate))
                            answer[EntityStartDate] = Convert.ToDateTime(readingDataQuery.StartDate);
                        // When EndDate is empty, the end is derived from StartDate: one day later
                        // for all-day, two hours later otherwise, e.g. start 10:00 gives end
                        // 12:00.
                        if (!string.IsNullOrWhiteSpace(readingDataQuery.EndDate))
                            answer[EntityEndDate] = Convert.ToDateTime(readingDataQuery.EndDate);
                        else if (readingDataQuery.AllDay && string.IsNullOrWhiteSpace(readingDataQuery.EndDate))
                            answer[EntityEndDate] = Convert.ToDateTime(readingDataQuery.StartDate).AddDays(+1);
                        else
                            answer[EntityEndDate] = Convert.ToDateTime(readingDataQuery.StartDate).AddHours(+2);

                        _service.Update(answer);

                        //set the success
                        op.Success = true;
                        // The message reports the shifted dates, with the calling operation's name
                        // filled into the format.
                        op.Data = string.Format(Calendar.EVENT_CREATE_UPDATE_RESULT, from, to, readingDataQuery.CallOperation);
                    }
                }
                else
                {
                    //No entity found
                    op.ErrorMessage = CrmCalendar.NO_EVENTS_FOUND;
                }
            }
            catch (Exception er)
            {
                // Any failure, including a bad date string or a failed update, is returned as the
                // message instead of being thrown.
                op.ErrorMessage = er.Message;
            }
            return op;
        }

        /// <summary>
        ///     Get the teams related to the user
        /// </summary>
        /// <param name="readingQuery"></param>
        /// <returns></returns>
        public OperationResponse<List<UserTeams>> RetrieveTeams(ReadingDataQuery readingQuery)
        {
            //variables
            List<UserTeams> userTeamslist = new List<UserTeams>();
            string errorMessage = string.Empty;

            // A null collection means the team query threw; that is the only case reported as a
            // failure.
            bool success = true;
            //Call the method get the Teams related with this user
            EntityCollection resultSet = GetTeams();
            //Checks if the collection is null, if not, then we have teams related to the user
            if (resultSet != null)
            {
                foreach (Entity team in resultSet.Entities)
                {
                    UserTeams userTeams = new UserTeams();
                    // Teams without a name are skipped, so the list can be shorter than the query
                    // result.
                    if (team.Attributes.Contains(Team.NAME_ATTRIBUTE) && team.Attributes[Team.NAME_ATTRIBUTE] != null)
                    {
                        userTeams.TeamName = team.Attributes[Team.NAME_ATTRIBUTE].ToString();
                        userTeams.TeamId = team.Id;

                        userTeamslist.Add(userTeams);
                    }
                }
            }
            else
            {
                //send information to the user
                errorMessage = Calendar.USER_DONT_BELONG_TO_TEAM;
                success = false;
            }
            return new OperationResponse<List<UserTeams>>()
            {
                Success = success,
                ErrorMessage = errorMessage,
                Data = userTeamslist
            };
        }

        #region Teams

        /// <summary>
        ///     Determines if the current user is member of any other team
        /// </summary>
        /// <returns></returns>
        private bool UserIsMemberOfTeam()
        {
            // Returns true only if one of the user's teams has the default name, compared
            // case-insensitively.
            bool isMember = false;
            string defaultTeamName = Team.DEFAULT_NAME;


            string fetch = Team.FETCH_USER_MEMBER_TEAM;
            fetch = string.Format(fetch, _userId.ToString());

            EntityCollection resultSet = _service.RetrieveMultiple(new FetchExpression(fetch));
            foreach (Entity team in resultSet.Entities)
            {
                // Reads the name without checking it exists, so a row without a name throws here
                // and GetTeams returns null.
                if (team.Attributes[Team.NAME_ATTRIBUTE].ToString().ToLower() ==
                    defaultTeamName.ToLower())
                {
                    isMember = true;
                    break;
                }
            }
            return isMember;
        }

        /// <summary>
        ///     Gets the Team or the Default Business Unit related with this user
        /// </summary>
        /// <returns></returns>
        private EntityCollection GetTeams()
        {
            // Returns null on any error so the caller can tell a failed query from an empty
            // result.
            EntityCollection resultSet = null;
            try
            {
                //Check if the user is member of a team
                bool hasTeam = UserIsMemberOfTeam();
                //build the query
                string query = Team.BASE_FETCH;
                //if the user is not member of any team just bring the related business unit
                if (!hasTeam)

                    //add the query to bring the default Business Unit of the current user
                    query += Team.FETCH_USER_TEAM_BU;
                //add the ending part of the query
                query += Team.FETCH_USER_TEAM_ENDING;

                //process the query
                resultSet = _service.RetrieveMultiple(new FetchExpression(query));
            }
            catch (Exception)
            {
                return null;
            }
            return resultSet;
        }

        #endregion
        #region Meeting

        /// <summary>
        ///     Get the team members of the team that is retrieved
        /// </summary>
        /// <param name="readingQuery"></param>
        /// <returns></returns>
        public OperationResponse<List<TeamMember>> RetrieveTeamMemebers(ReadingDataQuery readingQuery)
        {
            // GetTeamMembers returns null on error, which is reported as a failure.
            EntityCollection resultSet = GetTeamMembers(readingQuery.EntityId);

            var teamMembers = new List<TeamMember>();

            if (resultSet == null)
                return new OperationResponse<List<TeamMember>>()
                {
                    Success = false,
                    ErrorMessage = string.Empty,
                    Data = teamMembers
                };

            foreach (Entity teamMember in resultSet.Entities)
            {
                // The current user is left out of the member list.
                if (teamMember.Id != _userId)
                {
                    var user = new TeamMember();
                    if (teamMember.Attributes.Contains(User.NAME_ATTRIBUTE) &&
                        teamMember.Attributes[User.NAME_ATTRIBUTE] != null)
                        user.UserName = teamMember.Attributes[User.NAME_ATTRIBUTE].ToString();
                    user.UserId = teamMember.Id;

                    // IsDisabled stays false when the attribute is absent.
                    if (teamMember.Attributes.Contains(User.IS_DISABLED))
                        user.IsDisabled = (bool)teamMember.Attributes[User.IS_DISABLED];

                    teamMembers.Add(user);
                }
            }
            return new OperationResponse<List<TeamMember>>()
            {
                Success = true,
                ErrorMessage = "",
                Data = teamMembers
            };
        }

        /// <summary>
        ///     Get the User members related with this team id
        /// </summary>
        /// <param name="teamId"></param>
        /// <returns></returns>
        private EntityCollection GetTeamMembers(Guid teamId)
        {
            EntityCollection resultSet = null;
            try
            {
                // The team id and attribute names are placed into the fetch template by position,
                // so their order must match the template's placeholders.
                string query = string.Format(User.FETCH_GET_TEAM_USER_MEMBER, teamId,
                    User.FETCH_OWNERID_ATTRIBUTE, User.FETCH_FULLNAME_ATTRIBUTE, User.FETCH_DISABLED_ATTRIBUTE);

                resultSet = _service.RetrieveMultiple(new FetchExpression(query));
            }
            catch (Exception)
            {
                return null;
            }
            return resultSet;
        }
        #endregion
    }
}
