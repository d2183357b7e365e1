// Stand-in for Silverlight's System.Windows.Deployment (not in WPF): Deployment.Current.Dispatcher is the dispatcher
// of the screen's thread (the thread that first reaches Deployment.Current), and Dispatcher.BeginInvoke(Action) queues
// a call on it as Silverlight's does.
using System.Windows.Threading;

namespace System.Windows
{
    public sealed class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();

        // Mono's DependencyObject holds no dispatcher: the stand-in keeps the one of the thread that made it.
        public new DeploymentDispatcher Dispatcher { get; } = new DeploymentDispatcher(System.Windows.Threading.Dispatcher.CurrentDispatcher);
    }

    /// <summary>
    /// Silverlight's Dispatcher.BeginInvoke(Action). WPF's BeginInvoke(Delegate, params object[]), which a lambda binds
    /// to, is not implemented by Mono's WindowsBase; its BeginInvoke(DispatcherPriority, Delegate) is.
    /// </summary>
    public sealed class DeploymentDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public DeploymentDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public DispatcherOperation BeginInvoke(Action action)
        {
            return _dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
    }
}
