/*
 * Computes distances in miles for a radius search around a center point. GetBoundingBox gives a
 * degree box around the center for coarse filtering. Either distance method then writes each
 * PointInfo's DistanceToCenter, using a flat approximation or the haversine great-circle formula.
 */
using System;

namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    internal class LatLonUtilities
    {
        public LatLonUtilities()
        {
        }

        public static readonly double EarthRadiusMiles = 3958.76; // Radius of earth in Miles 
        protected static readonly double DegreesToRadians = Math.PI / 180.0;
        /// <summary>
        /// Arc length of one degree of latitude: 3958.76 × π/180 ≈ 69.09 miles.
        /// </summary>
        protected static readonly double MilesPerDegree = DegreesToRadians * EarthRadiusMiles;                        
        
        public static void GetBoundingBox(double dLatitude, double dLongitude, double dRadius,
            ref double dLatBottom, ref double dLatTop, ref double dLonLeft, ref double dLonRight)
        {
            // Example: a 5 mile radius gives 5 / 69.09 ≈ 0.0724 degrees.
            double dLatDelta = dRadius / MilesPerDegree;

            dLatBottom = dLatitude - dLatDelta; // Bottom Margin
            dLatTop = dLatitude + dLatDelta; // Top Margin

            // When the box reaches a pole, no longitude span can be derived, so the full -180 to
            // 180 range is used.
            if (dLatBottom > -90.0 && dLatTop < 90.0)
            {
                // Dividing by the cosine at the edge nearer the pole widens the span where
                // meridians converge; at latitude 60, 0.0724 / cos(60.07°) ≈ 0.145 degrees.
                double dLonDelta = dLatDelta / Math.Cos((Math.Abs(dLatitude) + dLatDelta) * DegreesToRadians);

                dLonLeft = dLongitude - dLonDelta; // Left Margin
                dLonRight = dLongitude + dLonDelta; // Right Margin
            }
            else
            {
                dLonLeft = -180;
                dLonRight = 180;
            }
        }

        // Calculates the flat-SURFACE distance between two points (only SUITABLE in case of small distances). (Flat earth) 
        // distance = miles per degree * angle between points
        
        public static void CalculateFlatDistances(System.Collections.Generic.List<PointInfo> list, double lat1, double long1)
        {
            double cosLat1 = Math.Cos(lat1 * DegreesToRadians);

            foreach (PointInfo match in list)
            {
                double dlat1 = match.Latitude - lat1;
                // Scaling by the cosine of the center latitude turns the longitude difference into
                // equivalent latitude degrees before the Pythagorean sum.
                double dlong1 = (match.Longitude - long1) * cosLat1;

                double dDistance = MilesPerDegree * Math.Sqrt(dlat1 * dlat1 + dlong1 * dlong1);

                match.DistanceToCenter = dDistance;
            }
        }

        // Calculates the great-circle distance between two points using the haversine formula.
        // formula = 2 * R * Asin( SQRT( sin^2(dlat/2) + cos(lat1) * cos(lat2) * sin^2(dlon/2) ) )

        public static void CalculateHaversineDistances(System.Collections.Generic.List<PointInfo> lstPoints, double dLatitude, double dLongitude)
        {
            double dCosLatitude = Math.Cos(DegreesToRadians * dLatitude);

            foreach (PointInfo match in lstPoints)
            {
                double latSin = Math.Sin(DegreesToRadians * (match.Latitude - dLatitude) / 2.0);
                double longSin = Math.Sin(DegreesToRadians * (match.Longitude - dLongitude) / 2.0);

                double dHaversine = latSin * latSin + Math.Cos(DegreesToRadians * match.Latitude) * dCosLatitude * longSin * longSin;

                // The cap at 1 keeps rounding error from putting Asin's argument out of range,
                // which would yield NaN.
                double dDistance = EarthRadiusMiles * 2 * Math.Asin(Math.Min(1, Math.Sqrt(dHaversine)));

                match.DistanceToCenter = dDistance;
            }
        }
    }
}
