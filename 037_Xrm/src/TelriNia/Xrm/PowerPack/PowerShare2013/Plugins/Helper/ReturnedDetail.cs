/*
 * Data contracts for an extension's JSON result: the queried entity name, one EntityRecord per
 * returned row with its id, name and email address, and a message.
 */
namespace TelriNia.Xrm.PowerPack.PowerShare2013.Plugins.Helper
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class ReturnedDetail
    {
        /// <summary>
        /// Starts empty rather than null, so a result with no message serializes Message as an
        /// empty string.
        /// </summary>
        private string _message = string.Empty;

        [DataMember]
        public string EntityName
        {
            get;
            set;
        }
        [DataMember]
        public List<EntityRecord> Records
        {
            get;
            set;
        }
        [DataMember]
        public string Message
        {
            get
            {
                return this._message;
            }
            set
            {
                this._message = value;
            }
        }
    }
    [DataContract]
   public class EntityRecord
    {
        [DataMember]
        public Guid PrimaryId
        {
            get;
            set;
        }
        [DataMember]
        public string Name
        {
            get;
            set;
        }
        [DataMember]
        public string EmailAddress
        {
            get;
            set;
        }
    }
}
