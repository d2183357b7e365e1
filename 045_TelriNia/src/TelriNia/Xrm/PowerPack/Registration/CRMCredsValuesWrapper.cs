/*
 * Reads a UTF-8 JSON string into a CRMLoginCredentials object with DataContractJsonSerializer, so
 * JSON member names must match that type's data contract.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using TelriNia.Xrm.PowerPack.RegistrationService;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class CRMCredsValuesWrapper
    {
        public CRMCredsValuesWrapper()
        {

        }
        public static CRMLoginCredentials GetCRMCredsValues(string strJSON)
        {
            // A null strJSON makes GetBytes throw ArgumentNullException.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                var serializer = new DataContractJsonSerializer(typeof(CRMLoginCredentials));
                return (CRMLoginCredentials)serializer.ReadObject(ms);
            }
        }
    }
}
