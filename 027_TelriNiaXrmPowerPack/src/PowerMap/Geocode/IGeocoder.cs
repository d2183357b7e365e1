namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Resolves an address to latitude and longitude. Each Geocode overload returns true when it
    /// found the address and wrote the outputs.
    /// </summary>
    public interface IGeocoder
    {
        bool KeyIsAvailable(IOrganizationService svc);

        bool Geocode(string strLine1, string strLine2, string strCity, string strStateOrProvince, string strZIPOrPostalCode, IOrganizationService svc, ref double dOutLatitude, ref double dOutLongitude);

        bool Geocode(string strLine1, string strLine2, string strCity, string strStateOrProvince, string strZIPOrPostalCode, string strCountry, IOrganizationService svc, ref double dOutLatitude, ref double dOutLongitude);

        bool Geocode(string strAddress, IOrganizationService svc, ref double dOutLatitude, ref double dOutLongitude);
    }
}
