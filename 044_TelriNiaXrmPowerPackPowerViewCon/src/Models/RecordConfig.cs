/*
 * Holds one configured record: its Guid identity, a name and string value, its ParentItem and a
 * RecordConfigFlag.
 */
using System;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
  public class RecordConfig
  {
    public RecordConfig ()
    {
    }

    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }

    public ParentItem ParentItem { get; set; }

    public RecordConfigFlag Flag { get; set; }
  }
}
