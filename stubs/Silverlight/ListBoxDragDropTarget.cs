// Stand-in for the Silverlight Toolkit's drag and drop (Microsoft.Windows.DragEventHandler/DragEventArgs and
// System.Windows.Controls.ListBoxDragDropTarget, not in WPF): a ListBoxDragDropTarget holds a ListBox; an item dragged
// from one target's ListBox and dropped on another target moves from the first ListBox's ItemsSource (or Items) to the
// second's. Drop is raised before the item moves. WPF's own drag and drop carries it.
using System.Collections;

namespace Microsoft.Windows
{
    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public class DragEventArgs : System.EventArgs
    {
        public DragEventArgs(System.Windows.IDataObject data)
        {
            Data = data;
        }

        public System.Windows.IDataObject Data { get; private set; }
    }
}

namespace System.Windows.Controls
{
    public class ListBoxDragDropTarget : ContentControl
    {
        private Point _pressedAt;

        public ListBoxDragDropTarget()
        {
            AllowDrop = true;
            base.DragEnter += (sender, e) => Raise(DragEnter, e);
            base.DragLeave += (sender, e) => Raise(DragLeave, e);
            base.Drop += (sender, e) =>
            {
                Raise(Drop, e);
                ListBoxDragDropTarget from = e.Data.GetData(typeof(ListBoxDragDropTarget)) as ListBoxDragDropTarget;
                object item = e.Data.GetData(typeof(object));
                if (from != null && from != this && ListBox != null)
                {
                    ItemsOf(from.ListBox).Remove(item);
                    ItemsOf(ListBox).Add(item);
                }
            };
            PreviewMouseLeftButtonDown += (sender, e) => _pressedAt = e.GetPosition(this);
            PreviewMouseMove += (sender, e) =>
            {
                Vector moved = e.GetPosition(this) - _pressedAt;
                if (e.LeftButton != Input.MouseButtonState.Pressed || ListBox == null || ListBox.SelectedItem == null
                    || (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
                    return;
                DataObject data = new DataObject(ListBox.SelectedItem);
                data.SetData(typeof(object), ListBox.SelectedItem);
                data.SetData(typeof(ListBoxDragDropTarget), this);
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
            };
        }

        public new event Microsoft.Windows.DragEventHandler Drop;
        public new event Microsoft.Windows.DragEventHandler DragEnter;
        public new event Microsoft.Windows.DragEventHandler DragLeave;

        private ListBox ListBox
        {
            get { return Content as ListBox; }
        }

        private static IList ItemsOf(ListBox listBox)
        {
            return listBox.ItemsSource as IList ?? listBox.Items;
        }

        private void Raise(Microsoft.Windows.DragEventHandler handler, System.Windows.DragEventArgs e)
        {
            if (handler != null)
                handler(this, new Microsoft.Windows.DragEventArgs(e.Data));
        }
    }
}
