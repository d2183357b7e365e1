namespace TelriNia.Xrm.PowerPack.PowerGeoLogging.Extensions.Helper
{
    using System;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Warns a user by e-mail of a sign-in that GeoLogPostCreate flagged: an e-mail from and to the user,
    /// regarding the geo log, sent through the server.
    /// </summary>
    public static class EmailHelper
    {
        public static void CreateAndSendWarningEmail(Guid userId, Entity geoLog, IOrganizationService service)
        {
            Entity email = new Entity("email");
            email["from"] = Party(userId);
            email["to"] = Party(userId);
            email["subject"] = "Sign-in warning";
            email["description"] = String.Format("A sign-in was logged for your account on {0} (session {1}) at latitude {2}, longitude {3}. If this was not you, please contact your administrator.",
                geoLog.GetAttributeValue<DateTime>(Constants.TelriNiaLogDateTime), geoLog.GetAttributeValue<string>(Constants.TelriNiaLogSessionID),
                geoLog.GetAttributeValue<double>(Constants.TelriNiaLogLatitude), geoLog.GetAttributeValue<double>(Constants.TelriNiaLogLongitude));
            email["regardingobjectid"] = new EntityReference(Constants.GeoLogEntityName, geoLog.Id);

            Guid emailId = service.Create(email);
            service.Execute(new SendEmailRequest { EmailId = emailId, IssueSend = true, TrackingToken = "" });
        }

        private static EntityCollection Party(Guid userId)
        {
            Entity party = new Entity("activityparty");
            party["partyid"] = new EntityReference("systemuser", userId);
            return new EntityCollection(new[] { party });
        }
    }
}
