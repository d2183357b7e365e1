/*
 * Defines the data contract for a service reply carrying an integer result in Data, a text Message
 * and a Success flag, read and written by DataContractSerializer.
 */
namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Library
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    /// <summary>
    /// Name and Namespace set the element names used on the wire, and they must match the service's
    /// message or the members will not be read.
    /// </summary>
    [DataContract(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.PowerAutoNumber.Library", Name="ResultOfint"), GeneratedCode("System.Runtime.Serialization", "4.0.0.0"), DebuggerStepThrough]
    public class ResultOfint : IExtensibleDataObject
    {
        /// <summary>
        /// Holds members that arrive in a message but are not declared here, so they survive a
        /// round trip.
        /// </summary>
        private ExtensionDataObject extensionDataField;
        private int dataField;
        private string messageField;
        private bool successField;

        public ResultOfint()
        {
        }

        /// <summary>
        /// No member is marked required, so a reply without this element leaves Data at 0 and
        /// Success at false.
        /// </summary>
        [DataMember]
        public int Data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMember]
        public string Message
        {
            get
            {
                return this.messageField;
            }
            set
            {
                this.messageField = value;
            }
        }

        [DataMember]
        public bool Success
        {
            get
            {
                return this.successField;
            }
            set
            {
                this.successField = value;
            }
        }
    }
}
