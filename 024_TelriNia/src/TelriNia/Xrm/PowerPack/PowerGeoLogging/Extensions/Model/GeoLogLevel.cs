/*
 * Three log levels mapped to fixed, consecutive integer values.
 */
namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions.Model
{
    public enum GeoLogLevel
    {
        Information = 771520000,
        Warn = 771520001,
        Safe = 771520002
    }
}
