/*
 * Data contracts that map a webinar's JSON and its time slots onto properties named exactly like
 * the JSON keys. Because EmitDefaultValue is false, members holding their default (null, 0, false)
 * are left out when serializing, so a webinar that is not in session is written without inSession.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

[DataContract]
public class Time
{
    [DataMember(EmitDefaultValue = false, Name = "startTime")]
    public string startTime { get; set; }
    [DataMember(EmitDefaultValue = false, Name = "endTime")]
    public string endTime { get; set; }
}
[DataContract]
public class Webinar
{
    [DataMember(EmitDefaultValue = false, Name = "webinarKey")]
    public string webinarKey { get; set; }
    /// <summary>
    /// Each Time keeps start and end as raw strings, and no date parsing happens here.
    /// </summary>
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
    public string organizerKey { get; set; }
    [DataMember(EmitDefaultValue = false, Name = "registrationUrl")]
    public string registrationUrl { get; set; }
}
