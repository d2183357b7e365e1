/*
 * Describes a node that exposes entity metadata and an observable list of ChildItem children, so
 * bindings see children being added or removed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public interface INodeItem
    {
        EntityMeta EntityMeta { get; }
        ObservableCollection<ChildItem> Children { get; }
    }
}
