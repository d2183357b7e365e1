/*
 * A serializable result row for one matched record. It carries display strings from configured
 * attributes, the record's Id and logical name, a ReadingPane, an icon URL and an optional
 * logical-name/id pair for a related record.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Search
{
  [DataContract]
  public class SearchRecord
  {
    [DataMember]
    public string Type { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Detail { get; set; }

    [DataMember]
    public string CreatedOn { get; set; }

    [DataMember]
    public Guid Id { get; set; }

    [DataMember]
    public string LogicalName { get; set; }

    [DataMember]
    public ReadingPane Pane { get; set; }

    [DataMember]
    public string IconUrl { get; set; }

    [DataMember]
    public string[] PopRelated { get; set; }

  }
}
