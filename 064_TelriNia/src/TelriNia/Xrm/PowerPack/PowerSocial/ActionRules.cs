/*
 * Plain property bag with no logic: entity name and id, action text, a Disabled value held as a
 * string rather than a bool, and the Visible and IsAlreadyExist flags.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerSocial
{
    public class ActionRules
    {
        public string EntityName
        {
            get;
            set;
        }
        public string ActionText
        {
            get;
            set;
        }
        public string Disabled
        {
            get;
            set;
        }

        public string EntityId
        {
            get;
            set;
        }

        /// <summary>
        /// Flag for New record exist or not
        /// </summary>
        public bool IsAlreadyExist
        {
            get;
            set;
        }

        public Boolean Visible { get; set; }
    }
}
