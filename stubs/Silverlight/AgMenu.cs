// Stand-in for DevExpress AgMenu (a Silverlight menu, not served): AgMenu is WPF's Menu and raises ItemClick with the
// clicked AgMenuItem; an AgMenuItem is WPF's MenuItem, whose Item is the data item it shows, and it raises
// SubMenuOpened and SubMenuClosed. A submenu reads its (plain list) ItemsSource again each time it opens.
using System;
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.AgMenu
{
    public class AgMenuEventEventArgs : EventArgs
    {
        public AgMenuEventEventArgs(AgMenuItem item)
        {
            Item = item;
        }

        public AgMenuItem Item { get; private set; }
    }

    public class AgMenu : Menu
    {
        public event EventHandler<AgMenuEventEventArgs> ItemClick;

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AgMenuItem();
        }

        internal void RaiseItemClick(AgMenuItem item)
        {
            ItemClick?.Invoke(this, new AgMenuEventEventArgs(item));
        }
    }

    public class AgMenuItem : MenuItem
    {
        public event EventHandler SubMenuOpened;
        public event EventHandler SubMenuClosed;

        /// <summary>The data item this menu item shows (the item itself where it is declared as a menu item).</summary>
        public object Item
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this)?.ItemContainerGenerator.ItemFromContainer(this); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AgMenuItem();
        }

        protected override void OnClick()
        {
            base.OnClick();
            for (var parent = ItemsControl.ItemsControlFromItemContainer(this); parent != null; parent = ItemsControl.ItemsControlFromItemContainer(parent))
            {
                if (parent is AgMenu menu)
                {
                    menu.RaiseItemClick(this);
                    break;
                }
            }
        }

        protected override void OnSubmenuOpened(RoutedEventArgs e)
        {
            base.OnSubmenuOpened(e);
            Items.Refresh();
            SubMenuOpened?.Invoke(this, e);
        }

        protected override void OnSubmenuClosed(RoutedEventArgs e)
        {
            base.OnSubmenuClosed(e);
            SubMenuClosed?.Invoke(this, e);
        }
    }
}
