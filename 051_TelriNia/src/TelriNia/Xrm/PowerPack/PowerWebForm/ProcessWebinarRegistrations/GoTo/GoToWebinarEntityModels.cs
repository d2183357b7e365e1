/*
 * Defines the JSON shapes exchanged with the webinar service. Each DataMember Name maps a service
 * key to a property, such as access_token to accessToken, and EmitDefaultValue false leaves
 * default values out when an object is serialized. Webinar and Time describe what the listing call
 * returns, AuthResponse the token reply, and Registrant the body posted for a new registrant.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.ProcessWebinarRegistrations.GoTo
{
    /// <summary>
    /// Times are kept as the strings the service sends; nothing here parses them into dates.
    /// </summary>
    [DataContract]
    public class Time
    {
        [DataMember(EmitDefaultValue = false, Name = "startTime")]
        public string startTime { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "endTime")]
        public string endTime { get; set; }
    }

    /// <summary>
    /// Keys missing from a reply leave their properties at null, zero or false, and on output those
    /// same defaults are omitted.
    /// </summary>
    [DataContract]
    public class Webinar
    {
        [DataMember(EmitDefaultValue = false, Name = "webinarKey")]
        public long webinarKey { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "times")]
        public List<Time> times { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "numberOfRegistrants")]
        public int numberOfRegistrants { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "webinarID")]
        public long webinarID { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "subject")]
        public string subject { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "description")]
        public string description { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "timeZone")]
        public string timeZone { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "inSession")]
        public bool inSession { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "organizerKey")]
        public long organizerKey { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "registrationUrl")]
        public string registrationUrl { get; set; }
    }

    /// <summary>
    /// Filled by TryParseJSON from the token reply; only accessToken is read by GetNewAccessToken,
    /// while GetAuthResponse returns the whole object.
    /// </summary>
    [DataContract]
    public class AuthResponse
    {
        [DataMember(EmitDefaultValue = false, Name = "access_token")]
        public string accessToken { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "expires_in")]
        public int expiresIn { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "refresh_token")]
        public string refreshToken { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "organizer_key")]
        public long organizerKey { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "account_key")]
        public long accountKey { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "account_type")]
        public string accountType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "firstName")]
        public string firstName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "lastName")]
        public string lastName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "email")]
        public string email { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "platform")]
        public string platform { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "version")]
        public string version { get; set; }
    }

    /// <summary>
    /// Without a DataContract attribute, every public read-write property is serialized under its
    /// own name, and a null value is written as null.
    /// </summary>
    public class Registrant
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
    }
}
