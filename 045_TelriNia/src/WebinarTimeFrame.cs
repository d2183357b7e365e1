/*
 * Holds a start/end pair under camelCase JSON keys, with null values still written.
 */
using System.Runtime.Serialization;

[DataContract]
public class WebinarTimeFrame {
    [DataMember(Name = "startTime")]
    public string StartTime { get; set; }
    [DataMember(Name = "endTime")]
    public string EndTime { get; set; }
}
