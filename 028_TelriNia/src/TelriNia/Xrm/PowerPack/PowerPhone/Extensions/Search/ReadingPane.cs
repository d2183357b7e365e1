using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerPhone.Extensions.Search
{
  /// <summary>
  /// The reading pane of one search hit: the record's subject, description and regarding record, then the configured
  /// attributes in their order.
  /// </summary>
  [DataContract]
  public class ReadingPane
  {
    [DataMember]
    public string Title { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public string Regarding { get; set; }

    [DataMember]
    public Guid RegardingId { get; set; }

    [DataMember]
    public string RegardingType { get; set; }

    [DataMember]
    public List<PaneAttribute> Attributes { get; set; }
  }

  /// <summary>
  /// One attribute of the reading pane: its label as the configuration shows it and the record's value.
  /// </summary>
  [DataContract]
  public class PaneAttribute
  {
    [DataMember]
    public string Display { get; set; }

    [DataMember]
    public string Value { get; set; }
  }
}
