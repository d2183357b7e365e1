/*
 * Plain data holder for four settable string properties, each backed by its own private field with
 * no validation, so any of them may be null until assigned.
 */
#region Using Directives

using System.Diagnostics;

#endregion

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        #region public_properties

        /// <summary>
        /// Hiding each backing field from the debugger means watch windows show only the public
        /// properties rather than every value twice.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string entityName;

        public string EntityName
        {
            get { return entityName; }
            set { entityName = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string entityValueField;

        public string ValueField
        {
            get { return entityValueField; }
            set { entityValueField = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string entityNameField;

        public string NameField
        {
            get { return entityNameField; }
            set { entityNameField = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string entityNameFieldValue;

        public string NameFieldValue
        {
            get { return entityNameFieldValue; }
            set { entityNameFieldValue = value; }
        }
        #endregion
    }
}
