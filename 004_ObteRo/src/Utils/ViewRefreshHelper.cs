using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace ObteRo.Utils
{
    internal class ViewRefreshHelper
    {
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
