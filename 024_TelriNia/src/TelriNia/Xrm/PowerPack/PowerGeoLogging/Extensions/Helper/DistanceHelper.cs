namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions.Helper
{
    using System;

    /// <summary>
    /// Great-circle distance by the haversine formula, with the earth radius PowerMap's LatLonUtilities uses.
    /// </summary>
    public static class DistanceHelper
    {
        private const double EarthRadiusMiles = 3958.76;
        private const double DegreesToRadians = Math.PI / 180.0;

        public static double DistanceMiles(double lat1, double lon1, double lat2, double lon2)
        {
            double latSin = Math.Sin(DegreesToRadians * (lat2 - lat1) / 2.0);
            double lonSin = Math.Sin(DegreesToRadians * (lon2 - lon1) / 2.0);
            double haversine = latSin * latSin + Math.Cos(DegreesToRadians * lat1) * Math.Cos(DegreesToRadians * lat2) * lonSin * lonSin;

            return EarthRadiusMiles * 2 * Math.Asin(Math.Min(1, Math.Sqrt(haversine)));
        }
    }
}
