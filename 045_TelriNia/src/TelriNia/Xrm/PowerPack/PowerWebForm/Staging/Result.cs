/*
 * Carries the outcome of a remote call as a success flag, a message and a typed payload. All three
 * properties are data members, so the data contract serializer writes and reads them, and each one
 * simply wraps a private backing field.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [System.Runtime.Serialization.DataContractAttribute()]
    public class Result<T>
    {
        /// <summary>
        /// Hidden from the debugger so that only the public properties are shown when a Result is
        /// inspected.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool success;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string message;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private T data;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success
        {
            get
            {
                return this.success;
            }
            set
            {
                this.success = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }

        /// <summary>
        /// The payload type T must itself be serializable by the data contract serializer; when
        /// Data is not set, it holds default(T).
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public T Data
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;
            }
        }
    }
}
