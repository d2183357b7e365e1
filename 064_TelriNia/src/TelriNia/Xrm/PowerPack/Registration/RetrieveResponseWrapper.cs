/*
 * Converts registration-service results to JSON and reads form values back from JSON with
 * DataContractJsonSerializer. Both wrappers inherit ToJSONString, which serializes the runtime
 * type, so each wrapper's own data members appear in the output, including a Success flag fixed at
 * true. A static helper parses a UTF-8 JSON string into RegFormValues.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContractAttribute]
    public abstract class JSONserializable
    {
        protected JSONserializable()
        {}                

        /// <summary>
        /// Writing leaves the stream at its end, so the position is reset to 0 before reading;
        /// without this, ReadToEnd would read nothing.
        /// </summary>
        public string ToJSONString()
        { 
            using (MemoryStream ms = new MemoryStream())
            { 
                DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
                ser.WriteObject(ms, this);
                ms.Position = 0;
                using (StreamReader sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
    
    [DataContractAttribute]
    public class RetrieveResponseWrapper : JSONserializable
    {
        public RetrieveResponseWrapper(TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults resp)
        { 
            if( resp == null)
            {
                // Rejects null, so Response is non-null after construction.
                throw new System.ArgumentNullException( "No retrieve results were found.");
            }
            this.Response = resp;
        }

        [DataMemberAttribute]
        public bool Success
        {
            // The getter returns true for every instance. The empty setter gives the data member a
            // setter and discards any value assigned, including during deserialization.
            get { return true; }
            set { }
        }

        [DataMemberAttribute]
        public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults Response { get; set; }
    }
    
    [DataContractAttribute]
    public class StatusWrapper : JSONserializable
    {
        public StatusWrapper( TelriNia.Xrm.PowerPack.RegistrationService.Status status )
        { 
            // Unlike RetrieveResponseWrapper, there is no null check, so a null status is stored
            // as given.
            this.Status = status;
        }

        [DataMemberAttribute]
        public bool Success
        {
            get { return true; }
            set { }
        }

        [DataMemberAttribute]
        public TelriNia.Xrm.PowerPack.RegistrationService.Status Status { get; set; }
    }
    
    public class RegFormValuesWrapper
    {
        public RegFormValuesWrapper() { }

        /// <summary>
        /// A null string fails in GetBytes before any parsing.
        /// </summary>
        public static TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues GetRegFormValues(string strJSON)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues));
                return (TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues)ser.ReadObject(ms);
            }
        }
    }
}
