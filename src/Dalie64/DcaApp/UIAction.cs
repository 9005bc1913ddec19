using System;
using System.Windows.Threading;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Runs actions on the UI thread of the add-in. The add-in lives inside the host's process, so
    /// the dispatcher of its main view is handed over when the view is created; until then, and
    /// on the UI thread itself, the action runs inline.
    /// </summary>
    public static class UIAction
    {
        /// <summary>
        /// Dispatcher of the add-in's main view, or null when no view exists.
        /// </summary>
        public static Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Runs the action synchronously on the UI thread.
        /// </summary>
        public static void DoInvoke(Action theAction)
        {
            var dispatcher = Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                theAction();
            }
            else
            {
                dispatcher.Invoke(DispatcherPriority.Normal, theAction);
            }
        }
    }
}
