using System.Runtime.Serialization;

/// <summary>
/// The token service's reply to GoToWebinarApi.GetNewAccessToken: the OAuth access token and the
/// organizer key that the webinar calls take.
/// </summary>
[DataContract]
public class AuthResponse
{
    [DataMember(EmitDefaultValue = false, Name = "access_token")]
    public string accessToken { get; set; }
    [DataMember(EmitDefaultValue = false, Name = "organizer_key")]
    public string organizerKey { get; set; }
}
