/*
 * Event data carrying an exception raised while loading a one-to-many query. The exception is set
 * once through the constructor and is exposed read-only.
 */
using System;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public class OneToManyQueryExceptionEventArgs : EventArgs
    {
        private Exception _Exception;

        public OneToManyQueryExceptionEventArgs(Exception ex)
        {
            _Exception = ex;
        }

        /// <summary>
        /// Exception during Load.
        /// </summary>
        public Exception Exception 
        {
            get
            {
                return _Exception;
            }
        }
    }
}
