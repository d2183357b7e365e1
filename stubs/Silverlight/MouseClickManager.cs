// Stand-in for Elite.Silverlight's MouseClickManager (Silverlight had no double-click event): the control hands it each
// left-button click, and a second click within the timeout (milliseconds) raises DoubleClick.
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elite.Silverlight
{
    public class MouseClickManager
    {
        private readonly Control _control;
        private readonly int _timeout;
        private DateTime _lastClick = DateTime.MinValue;

        public MouseClickManager(Control control, int timeout)
        {
            _control = control;
            _timeout = timeout;
        }

        public event MouseButtonEventHandler DoubleClick;

        public void HandleClick(object sender, MouseButtonEventArgs e)
        {
            var now = DateTime.Now;
            if ((now - _lastClick).TotalMilliseconds <= _timeout)
            {
                _lastClick = DateTime.MinValue;
                DoubleClick?.Invoke(sender ?? _control, e);
            }
            else
            {
                _lastClick = now;
            }
        }
    }
}
