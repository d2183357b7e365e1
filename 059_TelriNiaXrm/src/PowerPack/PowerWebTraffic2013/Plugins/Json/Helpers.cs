/*
 * JSON helpers over DataContractJsonSerializer that use UTF-8 both ways. Also holds PassedDetail,
 * the parameter contract GetAccountWebTraffic deserializes from the query's value condition.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


namespace TelriNia.Xrm.PowerPack.PowerWebTraffic2013.Plugins.Json
{
    public class JsonHelper
    {
        public static String JsonSerializer<T>(T t)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream stream = new MemoryStream();
            ser.WriteObject(stream, t);
            // ToArray copies the whole buffer whatever the stream position, so no rewind is needed
            // before decoding.
            string jsonString = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return jsonString;
        }

        public static T JsonDeserialize<T>(string jsonString)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
            return (T)ser.ReadObject(stream);
        }
    }

    /// <summary>
    /// JSON keys must match these member names exactly. A missing number deserializes as 0 and a
    /// missing bool as false.
    /// </summary>
    [DataContract]
    public class PassedDetail
    {
        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public int PageNumber { get; set; }

        [DataMember]
        public int PageSize { get; set; }

        [DataMember]
        public string SortColumn { get; set; }

        [DataMember]
        public bool Descending { get; set; }

    }
}
