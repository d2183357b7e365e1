using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    /// <summary>
    /// An entry of WebinarExtensions.WebinarsDetail, a list that the extension returns empty.
    /// </summary>
    [DataContract]
    public class WebinarsDetail
    {
    }

    /// <summary>
    /// An entry of WebinarExtensions.Attendess, a list that the extension returns empty.
    /// </summary>
    [DataContract]
    public class ResponseGetRegistrant
    {
    }
}
