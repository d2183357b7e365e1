// Stand-in for the Bing Maps REST toolkit's response classes (no registry serves the toolkit): the members that
// 027's GeocoderBing reads when it deserializes a Locations reply with DataContractJsonSerializer. It reaches no
// network; the reply is the one the service sent.
using System.Runtime.Serialization;

namespace BingMapsRESTToolkit
{
    [DataContract]
    public class Response
    {
        [DataMember(Name = "resourceSets")]
        public ResourceSet[] ResourceSets { get; set; }
    }

    [DataContract]
    public class ResourceSet
    {
        [DataMember(Name = "resources")]
        public Resource[] Resources { get; set; }
    }

    /// <summary>A resource of a reply; its "__type" names the kind, such as Location.</summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/search/local/ws/rest/v1")]
    [KnownType(typeof(Location))]
    public class Resource
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/search/local/ws/rest/v1")]
    public class Location : Resource
    {
        [DataMember(Name = "point")]
        public Point Point { get; set; }
    }

    [DataContract]
    public class Point
    {
        /// <summary>Latitude, then longitude.</summary>
        [DataMember(Name = "coordinates")]
        public double[] Coordinates { get; set; }
    }
}
