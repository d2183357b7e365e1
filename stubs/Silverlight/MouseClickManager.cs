// Stand-in for Elite.Silverlight's MouseClickManager (not served; Silverlight has no double-click event): the control's
// handler hands each left-button release to HandleClick, which raises DoubleClick when it comes within the timeout
// (milliseconds) of the click before.
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elite.Silverlight
{
    public class MouseClickManager
    {
        private readonly int _timeout;
        private DateTime _lastClick = DateTime.MinValue;

        public MouseClickManager(Control control, int timeout)
        {
            _timeout = timeout;
        }

        public event MouseButtonEventHandler DoubleClick;

        public void HandleClick(object sender, MouseButtonEventArgs e)
        {
            DateTime now = DateTime.Now;
            bool second = (now - _lastClick).TotalMilliseconds <= _timeout;
            _lastClick = second ? DateTime.MinValue : now;
            if (second && DoubleClick != null)
                DoubleClick(sender, e);
        }
    }
}
