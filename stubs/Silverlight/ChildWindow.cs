// Stand-in for Silverlight's System.Windows.Controls.ChildWindow (not in WPF): a modal window over the screen. Show
// opens it as WPF's dialog; setting DialogResult closes it and raises Closed.
namespace System.Windows.Controls
{
    public class ChildWindow : Window
    {
        public new void Show()
        {
            ShowDialog();
        }
    }
}
