// Stand-in for Silverlight's System.Windows.ApplicationUnhandledExceptionEventArgs (not in WPF): the exception that no
// code handled, and whether the application's handler has handled it.
namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exceptionObject, bool handled)
        {
            ExceptionObject = exceptionObject;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }
}
