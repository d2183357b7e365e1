using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

/// <summary>  
/// The Class to deal with the Json data  
/// </summary>  
public class JsonHelper
{
    /// <summary>  
    /// Serialize Entity object to Json String  
    /// </summary>  
    /// <param name="t">The Data Entity to be Serialized</param>  
    public static string JsonSerializer<T>(T t)
    {
        // The serializer is built from the static type T, so a derived object passed as a base
        // type needs known types declared.
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
        MemoryStream ms = new MemoryStream();
        ser.WriteObject(ms, t);
        // Output is UTF-8 text; the stream holds no byte order mark to strip.
        string jsonString = Encoding.UTF8.GetString(ms.ToArray());
        ms.Close();
        return jsonString;
    }
    /// <summary>  
    /// Deserialize Json String to an object of the given type  
    /// </summary>  
    public static T JsonDeserialize<T>(string jsonString)
    {
        // Input is read as UTF-8; malformed JSON makes ReadObject throw a SerializationException.
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
        return (T)ser.ReadObject(stream);
    }
}
