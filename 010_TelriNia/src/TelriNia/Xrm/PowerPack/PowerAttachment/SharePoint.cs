/*
 * Holds SharePoint connection settings as a data contract; each property is a plain get and set
 * over its own private field, and DataMember makes all five appear, named after the properties, in
 * the JSON that SerializeJson produces.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerAttachment
{
    [DataContract]
    public class SharePoint
    {
        string _url;
        string _uid;
        string _pwd;
        string _library;
        string _domain;

                
        [DataMemberAttribute]
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }
        [DataMemberAttribute]
        public string UserId
        {
            get { return _uid; }
            set { _uid = value; }
        }
        [DataMemberAttribute]
        public string Pwd
        {
            get { return _pwd; }
            set { _pwd = value; }
        }

        [DataMemberAttribute]
        public string Library
        {
            get { return _library; }
            set { _library = value; }
        }
        [DataMemberAttribute]
        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

    }
}
