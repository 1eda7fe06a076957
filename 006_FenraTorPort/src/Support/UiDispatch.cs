using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace FenraTor.Port.Support
{
    /// <summary>
    /// Raises device events on the WPF UI thread when there is an application. With none, such as
    /// in tests, and also on a host without the WPF runtime, the handlers run at once on the
    /// calling thread.
    /// </summary>
    internal static class UiDispatch
    {
        public static void Post(Action action)
        {
            bool posted;
            try
            {
                posted = PostToApplication(action);
            }
            catch (System.IO.FileNotFoundException)
            {
                posted = false;
            }

            if (!posted)
            {
                action();
            }
        }

        /// <summary>
        /// Kept apart so that the WPF assemblies load here, where their absence can be caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PostToApplication(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return false;
            }

            _ = dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            return true;
        }
    }
}
