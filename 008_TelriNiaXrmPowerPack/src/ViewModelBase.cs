/*
 * Defines the event data, handler delegate and severity levels that a view model can use to raise
 * messages: each ViewModelMessageEventArgs pairs one ViewModelMessageLevel with its text, both
 * fixed at construction.
 */
namespace TelriNia.Xrm.PowerPack
{
    public class ViewModelMessageEventArgs
    {
        private ViewModelMessageLevel _level;
        private string _message;

        public ViewModelMessageEventArgs(ViewModelMessageLevel level, string message)
        {
            _level = level;
            _message = message;
        }

        public ViewModelMessageLevel Level { get { return _level; } }
        public string Message { get { return _message; } }
    }

    public delegate void ViewModelMessageEventHandler(object sender, ViewModelMessageEventArgs e);

    /// <summary>
    /// Values run from 0 to 4 in the declared order, with Error as 0.
    /// </summary>
    public enum ViewModelMessageLevel
    {
        Error,
        NonFatalError,
        Warning,
        Information,
        Progress
    }
}
