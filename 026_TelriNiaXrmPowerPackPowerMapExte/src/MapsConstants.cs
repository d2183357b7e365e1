// The constant classes that PointFinderExtension and CrmEntityInfo read and that no file of the part holds.
namespace TelriNia.Xrm.Client.Services
{
    /// <summary>
    /// The input keys of the point finder ("lat=...&amp;long=...&amp;radius=...&amp;viewid=...") and its error texts.
    /// </summary>
    public static class IMapsExtensionConstants
    {
        public const string LATITUDE = "lat";
        public const string LONGITUDE = "long";
        public const string RADIUS = "radius";
        public const string VIEW_ID = "viewid";
        public const string MISSING_MSG = "Missing or invalid input: ";
        public const string MISSING_VIEW_ERROR = "Missing input: viewid";
        public const string PARSE_VIEW_ERROR = "Invalid input: viewid is not a GUID";
        public const string UNEXPECTED_ERROR = "Unexpected error: ";
    }
}

namespace TelriNia.Xrm.EventFramework
{
    /// <summary>
    /// The string formats a column carries to the map (StringFormatType): e-mail and web address fields.
    /// </summary>
    public static class DataTypeConstants
    {
        public const string Email = "email";
        public const string Url = "url";
    }
}
