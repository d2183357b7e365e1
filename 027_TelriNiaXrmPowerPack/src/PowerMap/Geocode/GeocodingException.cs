/*
 * Defines an exception for geocoding failures, with an optional message; otherwise it behaves as
 * Exception.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
    using System;

    public class GeocodingException : Exception
    {
        public GeocodingException()
            : base()
        {
        }

        public GeocodingException(string strMessage)
            : base(strMessage)
        {
        }
    }
}
