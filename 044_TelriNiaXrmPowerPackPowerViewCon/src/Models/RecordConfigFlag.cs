/*
 * Lists four choices, Ignore, Create, Update and Delete, with Ignore being the default value 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public enum RecordConfigFlag
    {
        Ignore,
        Create,
        Update,
        Delete
    }
}
