/*
 * Event argument types for asynchronous retrieve and save completions. Each pairs a Service.Data
 * result with an Exception, both set once in the constructor and then exposed through read-only
 * properties with no setters.
 */
namespace TelriNia.Xrm.PowerPack
{
    using System;
    using TelriNia.Xrm.PowerPack.Service;
    
    public class RetrieveCompletedEventArgs : System.EventArgs
    {
        
        private TelriNia.Xrm.PowerPack.Service.Data _result;
        private System.Exception _error;
        
        /// <summary>
        /// Both values are stored as given without validation, so either may be null.
        /// </summary>
        public RetrieveCompletedEventArgs(TelriNia.Xrm.PowerPack.Service.Data data, System.Exception exception)
        {
            this._result = data;
            this._error = exception;
        }
        
        public TelriNia.Xrm.PowerPack.Service.Data Result
        {
            get
            {
                return this._result;
            }
        }
        
        public System.Exception Error
        {
            get
            {
                return this._error;
            }
        }
    }

    public class SaveCompletedEventArgs : System.EventArgs
    {
        
        private TelriNia.Xrm.PowerPack.Service.Data _result;
        private System.Exception _error;
        
        /// <summary>
        /// As with RetrieveCompletedEventArgs, neither argument is checked and either may be null.
        /// </summary>
        public SaveCompletedEventArgs(TelriNia.Xrm.PowerPack.Service.Data data, System.Exception exception)
        {
            this._result = data;
            this._error = exception;
        }
        
        public TelriNia.Xrm.PowerPack.Service.Data Result
        {
            get
            {
                return this._result;
            }
        }
        
        public System.Exception Error
        {
            get
            {
                return this._error;
            }
        }
    }
}
