using System.ComponentModel;
using System.Windows;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// A background worker for device operations. It is itself the progress indicator that the
    /// work receives as sender, and forwards everything to the indicator it was created with.
    /// </summary>
    public class ProgressTask : BackgroundWorker, IProgressIndicator
    {
        private readonly IProgressIndicator mIndicator;

        /// <summary>
        /// Creates a task reporting to the given indicator.
        /// </summary>
        public ProgressTask(IProgressIndicator theIndicator)
        {
            mIndicator = theIndicator;
            WorkerReportsProgress = true;
        }

        /// <summary>
        /// Forwards the log line to the indicator.
        /// </summary>
        public void LogMessage(string theMessage)
        {
            mIndicator?.LogMessage(theMessage);
        }

        /// <summary>
        /// Forwards the progress to the indicator.
        /// </summary>
        public void ShowProgress(int theValue, string theMessage = null)
        {
            mIndicator?.ShowProgress(theValue, theMessage);
        }

        /// <summary>
        /// Lets the indicator clear its progress.
        /// </summary>
        public void ResetProgressIndicator()
        {
            mIndicator?.ResetProgressIndicator();
        }

        /// <summary>
        /// Shows the message through the indicator; None without one.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
        {
            return mIndicator != null ? mIndicator.ShowMessageBox(theMessage, theCaption, theButtons, theIcon) : MessageBoxResult.None;
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            mIndicator?.ResetProgressIndicator();
            base.OnRunWorkerCompleted(e);
        }
    }
}
