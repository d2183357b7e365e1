/*
 * Event data carrying a list of privilege ids retrieved from CRM. The list given to the
 * constructor is stored by reference and returned by PrivilegeIds, so any change made to it by
 * either side is seen by both.
 */
using System;
using TelriNia.Xrm.OrganizationService;
using System.Collections.Generic;
using TelriNia.Xrm.PowerPack.ReadingPane;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public class RetrieveUserPrivilegesEventArgs : EventArgs
    {
        private List<Guid> _PrivilegeIds;

        public RetrieveUserPrivilegesEventArgs(List<Guid> privilegeIds)
        {
            _PrivilegeIds = privilegeIds;
        }

        /// <summary>
        /// List of privilege Ids retrieved from CRM.
        /// </summary>
        public List<Guid> PrivilegeIds 
        {
            get
            {
                return _PrivilegeIds;
            }
        }
    }
}
