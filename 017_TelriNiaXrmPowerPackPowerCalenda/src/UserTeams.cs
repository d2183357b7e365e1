/*
 * Pairs a team's Guid with its name, with no checks on either.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    public class UserTeams
    {
        public Guid TeamId { get; set; }
        public string TeamName { get; set; }
    }
}
