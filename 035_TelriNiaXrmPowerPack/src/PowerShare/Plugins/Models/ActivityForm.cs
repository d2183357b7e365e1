/*
 * Holds the values for an activity message (subject, start and expiry dates, link text, email
 * body, and the recipient's id and entity name) together with a validity flag and message.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models
{
    public class ActivityForm
    {
        /// <summary>
        /// Starts false, and ValidationMessage starts empty, so a new form counts as invalid until
        /// some code sets the flag.
        /// </summary>
        public bool                        IsValidForm = false;
        public string                      ValidationMessage = string.Empty;
        #region Properties
        public string                      Subject { get; set; }
        public DateTime                    StartDate { get; set; } 
        public DateTime                    ExpireDate{ get; set; } 
        public string                      LinkText { get; set; } 
        public string                      EmailBody { get; set; } 
        public string                      ToPrimaryId { get; set; } 
        public string                      ToEntityName{ get; set; } 
        #endregion Properties
    }
}
