namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions
{
    /// <summary>
    /// Logical names of the geo log entity and its fields, which GeoLogPreCreate and GeoLogPostCreate read.
    /// </summary>
    public static class Constants
    {
        public const string GeoLogEntityName = "gl_geolog";
        public const string GeoLogEntityIDField = "gl_geologid";
        public const string TelriNiaLogSessionID = "gl_sessionid";
        public const string TelriNiaLogDateTime = "gl_logdatetime";
        public const string TelriNiaLogUser = "gl_userid";
        public const string TelriNiaLogLatitude = "gl_latitude";
        public const string TelriNiaLogLongitude = "gl_longitude";
        /// <summary>Option set of GeoLogLevel's values.</summary>
        public const string TelriNiaLogStatus = "gl_status";
    }
}
