/*
 * Holds one user's Guid, name and disabled flag as settable properties.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    public class TeamMember
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public bool IsDisabled { get; set; }
    }
}
