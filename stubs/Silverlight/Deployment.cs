// Stand-in for Silverlight's System.Windows.Deployment (not in WPF): Deployment.Current.Dispatcher is the dispatcher
// of the screen's thread (the thread that first reaches Deployment.Current), and Dispatcher.BeginInvoke(Action) queues
// a call on it as Silverlight's does.
using System.Windows.Threading;

namespace System.Windows
{
    public sealed class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }

    public static class DispatcherExtensions
    {
        public static DispatcherOperation BeginInvoke(this Dispatcher dispatcher, Action action)
        {
            return dispatcher.BeginInvoke(action);
        }
    }
}
