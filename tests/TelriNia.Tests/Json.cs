using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TelriNia.Tests
{
    /// <summary>Reads the JSON that extensions answer with; a reply that is not JSON fails here.</summary>
    public static class Json
    {
        public static Dictionary<string, object> Parse(string json) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
    }
}
