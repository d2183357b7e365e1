/*
 * Plugin message names, matched through ToString against the context's MessageName.
 */
namespace TelriNia.Xrm.PowerPack.PowerShare.Plugins.Models
{
    public enum ContextMessage
    {
        Create,

        Update,

        Delete
    }
}
