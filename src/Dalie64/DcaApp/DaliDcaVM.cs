using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// View model of the main dialog: the channel manager of the selected device, the progress and
    /// the log of the device operations.
    /// </summary>
    public class DaliDcaVM : CommonViewModel, IProgressIndicator
    {
        #region Members
        private readonly ContextItem mContext;
        private readonly Func<string> mTitle;
        private int mProgressValue;
        private string mProgressText;
        private bool mIsDisposed;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the view model for the selected device (ETS hands over exactly one).
        /// </summary>
        /// <param name="theDevices">The selected devices.</param>
        /// <param name="theContext">The add-in context of the project.</param>
        /// <param name="theTitle">Returns the current title of the add-in.</param>
        public DaliDcaVM(IEnumerable<Device> theDevices, ContextItem theContext, Func<string> theTitle)
        {
            mContext = theContext;
            mTitle = theTitle;
            Log = new AsyncObservableCollection<string>();
            ActiveDevice = new ChannelManager(theDevices.First(), theContext);
            DisplayName = ActiveDevice.DisplayName;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The channel manager of the selected device; the data context of the views.
        /// </summary>
        public ChannelManager ActiveDevice { get; private set; }

        /// <summary>
        /// Title of the add-in.
        /// </summary>
        public string Title => mTitle?.Invoke();

        /// <summary>
        /// Progress of the running device operation, 0..100.
        /// </summary>
        public int ProgressValue
        {
            get { return mProgressValue; }
            private set
            {
                if (value != mProgressValue)
                {
                    mProgressValue = value;
                    NotifyPropertyChanged("ProgressValue");
                }
            }
        }

        /// <summary>
        /// Text of the running device operation.
        /// </summary>
        public string ProgressText
        {
            get { return mProgressText; }
            private set
            {
                if (value != mProgressText)
                {
                    mProgressText = value;
                    NotifyPropertyChanged("ProgressText");
                }
            }
        }

        /// <summary>
        /// The log of device operations, newest last.
        /// </summary>
        public ObservableCollection<string> Log { get; private set; }
        #endregion

        #region IProgressIndicator
        /// <summary>
        /// Adds a time-stamped line to the log, on the UI thread.
        /// </summary>
        public void LogMessage(string theMessage)
        {
            var line = DateTime.Now.ToLongTimeString() + " " + theMessage;
            UIAction.DoInvoke(() => Log.Add(line));
        }

        /// <summary>
        /// Sets the progress (clamped to 0..100) and, unless null, its text, on the UI thread.
        /// </summary>
        public void ShowProgress(int theValue, string theMessage = null)
        {
            UIAction.DoInvoke(() =>
            {
                ProgressValue = Math.Max(0, Math.Min(100, theValue));
                if (theMessage != null)
                {
                    ProgressText = theMessage;
                }
            });
        }

        /// <summary>
        /// Clears progress value and text, on the UI thread.
        /// </summary>
        public void ResetProgressIndicator()
        {
            UIAction.DoInvoke(() =>
            {
                ProgressValue = 0;
                ProgressText = string.Empty;
            });
        }

        /// <summary>
        /// Shows the message through the add-in's view, captioned with the title unless a caption is given.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
        {
            return mContext.View.ShowMessageBox(theMessage, theCaption ?? Title, theButtons, theIcon);
        }
        #endregion

        /// <summary>
        /// Releases the channel manager of the device.
        /// </summary>
        public override void Dispose()
        {
            if (!mIsDisposed)
            {
                mIsDisposed = true;
                ActiveDevice.Dispose();
                base.Dispose();
            }
        }
    }
}
