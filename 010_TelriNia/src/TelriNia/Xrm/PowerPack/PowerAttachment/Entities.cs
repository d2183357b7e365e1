/*
 * Data contract classes that DataContractSerializer can move across the service boundary. Each
 * property is marked DataMember, and no Name is set on any attribute, so the property names are
 * the serialized member names.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace TelriNia.Xrm.PowerPack.PowerAttachment
{
    [DataContract]
    public class DataModel
    {
        [DataMember]
        public String Data { get; set; }

        [DataMember]
        public String OrgId { get; set; }
    }


    [DataContract]
    public class EmailAttachments
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string URL { get; set; }

        /// <summary>
        /// Held as an int, so sizes are limited to Int32.MaxValue.
        /// </summary>
        [DataMember]
        public int Filesize { get; set; }

        /// <summary>
        /// Carried as a string rather than a DateTime, so any date format is left to the sender and
        /// receiver.
        /// </summary>
        [DataMember]
        public string CreatedOn { get; set; }
    }

    [DataContract]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int ObjectTypeCode { get; set; }

        [DataMember]
        public string PrimaryIdAttribute { get; set; }

        [DataMember]
        public Boolean IsActivity { get; set; }

        [DataMember]
        public string IconUrl { get; set; }
    }

    [DataContract]
    public class PassedSharePointData
    {
        /// <summary>
        /// Lower-case names are serialized exactly as written, so renaming a property changes the
        /// contract.
        /// </summary>
        [DataMember]
        public string url { get; set; }

        [DataMember]
        public string userId { get; set; }

        [DataMember]
        public string pwd { get; set; }

        [DataMember]
        public string domain { get; set; }

        [DataMember]
        public string library { get; set; }

        [DataMember]
        public string cloud { get; set; }

        /// <summary>
        /// Typed as a string, not a Boolean, so its value is passed through as text.
        /// </summary>
        [DataMember]
        public string passwordEncrypted { get; set; }
    }
}
