/*
 * Generic JSON envelope. Success and ErrorMessage can be set only inside this assembly, while Data
 * carries a payload of type T.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    [DataContract]
    public class OperationResponse<T>
    {
        [DataMember]
        public bool Success { get; internal set; }

        [DataMember]
        public string ErrorMessage { get; internal set; }

        [DataMember]
        public T Data { get; set; }
    }

}
