// Stand-in for the CRM server's LocalTimeFromUtcTime message: the time in a time zone, from the zone's
// timezonedefinition record (its bias, the minutes the zone's standard time is behind UTC; no daylight rules).
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public partial class Organization
    {
        OrganizationResponse OnLocalTimeFromUtcTime(OrganizationRequest r, Guid userId)
        {
            var code = (int)r["TimeZoneCode"];
            var zone = Rows("timezonedefinition").FirstOrDefault(z => Equals(z.GetAttributeValue<int?>("timezonecode"), code))
                ?? throw Fault("No time zone with code " + code + ".");
            return Response<Microsoft.Crm.Sdk.Messages.LocalTimeFromUtcTimeResponse>(("LocalTime", ((DateTime)r["UtcTime"]).AddMinutes(-zone.GetAttributeValue<int>("bias"))));
        }
    }
}
