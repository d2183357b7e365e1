/*
 * Holds the result of a license key update, read from JSON through DataContractJsonSerializer.
 * Because the DataMember attributes set no Name, the JSON keys must match the property names
 * exactly. Keys missing from the JSON leave their defaults, which are false or null.
 */
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [System.Runtime.Serialization.DataContract]
    public class UpdateKeyResponse
    {
        public UpdateKeyResponse()
        {
        }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LicenseKey { get; set; }

        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            // The string is encoded as UTF-8 bytes for the serializer, so a null strJSON throws
            // here before any parsing.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(UpdateKeyResponse));
                return (UpdateKeyResponse)deserializer.ReadObject(ms);
            }
        }
    }
}
