// Stand-in for DevExpress AgMenu for Silverlight (DevExpress.AgMenu; not served): a menu (WPF's Menu) of AgMenuItems
// (WPF's MenuItem) that raises ItemClick with the clicked item; an item made for an entry of ItemsSource holds that
// entry as Item. SubMenuOpened and SubMenuClosed are raised when the item's own submenu opens and closes.
using System;
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.AgMenu
{
    public delegate void AgMenuEventHandler(object sender, AgMenuEventEventArgs e);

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
        public event AgMenuEventHandler ItemClick;

        public AgMenu()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                AgMenuItem item = e.OriginalSource as AgMenuItem;
                if (item != null && ItemClick != null)
                    ItemClick(this, new AgMenuEventEventArgs(item));
            }));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AgMenuItem();
        }
    }

    public class AgMenuItem : MenuItem
    {
        public event EventHandler SubMenuOpened;
        public event EventHandler SubMenuClosed;

        public AgMenuItem()
        {
            base.SubmenuOpened += (sender, e) => { if (e.OriginalSource == this && SubMenuOpened != null) SubMenuOpened(this, e); };
            base.SubmenuClosed += (sender, e) => { if (e.OriginalSource == this && SubMenuClosed != null) SubMenuClosed(this, e); };
        }

        /// <summary>The entry of the parent's ItemsSource that this item stands for (the item itself when declared).</summary>
        public object Item
        {
            get
            {
                ItemsControl parent = ItemsControl.ItemsControlFromItemContainer(this);
                return parent == null ? this : parent.ItemContainerGenerator.ItemFromContainer(this);
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AgMenuItem();
        }
    }
}
