using System;
using System.Windows;
using System.Windows.Controls;
using Dalie64.Localization;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The configuration view that ETS shows for the selected device. Its data context is the
    /// <see cref="DaliDcaVM"/>; it hosts the commissioning, report and description views.
    /// </summary>
    public partial class MainDialog : UserControl, IMessageDisplay, IDisposable
    {
        public MainDialog()
        {
            InitializeComponent();
            // Model events raised from worker threads are handed to this view's thread.
            UIAction.Dispatcher = Dispatcher;

            btnAbout.Content = XmlLangDictionary.Get("BUTTON_ABOUT", "About");
            tabCommissioning.Header = XmlLangDictionary.Get("TAB_COMMISSIONING", "Commissioning");
            tabReport.Header = XmlLangDictionary.Get("TAB_REPORT", "Report");
            tabDescriptions.Header = XmlLangDictionary.Get("TAB_DESCRIPTIONS", "Descriptions");
        }

        /// <summary>
        /// Shows a message box owned by the host window, on the UI thread.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
        {
            if (!Dispatcher.CheckAccess())
            {
                return (MessageBoxResult)Dispatcher.Invoke(new Func<MessageBoxResult>(() => ShowMessageBox(theMessage, theCaption, theButtons, theIcon)));
            }
            var owner = Window.GetWindow(this);
            return owner != null ? MessageBox.Show(owner, theMessage, theCaption ?? string.Empty, theButtons, theIcon)
                                 : MessageBox.Show(theMessage, theCaption ?? string.Empty, theButtons, theIcon);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new About() { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// Detaches the view from its model and from the UI thread helper.
        /// </summary>
        public void Dispose()
        {
            if (UIAction.Dispatcher == Dispatcher)
            {
                UIAction.Dispatcher = null;
            }
            DataContext = null;
        }
    }
}
