using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace ObteRo.Utils
{
    internal class ViewRefreshHelper
    {
        /// <summary>
        /// Refreshes at once. While the view is in an edit or add transaction Refresh throws, and
        /// the refresh is queued instead.
        /// </summary>
        public static void SafeRefresh(ICollectionView view)
        {
            try
            {
                view.Refresh();
            }
            catch (InvalidOperationException)
            {
                BeginAsyncRefresh(view);
            }
        }

        private static void BeginAsyncRefresh(ICollectionView view)
        {
            // Runs on the calling thread's dispatcher at Background priority, after
            // higher-priority work already queued there.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    view.Refresh();
                }
                catch (Exception)
                {
                }
            }), DispatcherPriority.Background);
        }
    }
}
