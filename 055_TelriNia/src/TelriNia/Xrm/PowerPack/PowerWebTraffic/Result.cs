using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebTraffic
{
    /// <summary>
    /// IPowerWebTrafficService's reply: Success, the service's Message and the Data of type T.
    /// </summary>
    [DataContract]
    public class Result<T>
    {
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public T Data { get; set; }
    }
}
