/*
 * Pairs an EntityConfig activity with a flag marking whether it is selected.
 */
namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
  public class ActivityConfig
  {
    public ActivityConfig()
    {
    }

    public bool IsSelected { get; set; }

    public EntityConfig Activity { get; set; }
  }
}
