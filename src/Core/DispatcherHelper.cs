using System;
using System.Windows.Threading;

namespace ToolBox.Core
{
    public static class DispatcherHelper
    {
        static Dispatcher uiDispatcher;

        /// <summary>
        /// Keeps the calling thread's dispatcher as the UI thread's.
        /// </summary>
        public static void Initialize()
        {
            uiDispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Runs the action at once on the UI thread, else begins it there.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (uiDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                uiDispatcher.BeginInvoke(action);
            }
        }
    }
}
