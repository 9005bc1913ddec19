using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalie64.Localization;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// The configuration view that ETS shows for the selected device. Its data context is the
    /// <see cref="DaliDcaVM"/>; it hosts the commissioning, report and description views.
    /// </summary>
    public partial class MainDialog : UserControl, IMessageDisplay, IDisposable
    {
        /// <summary>
        /// The commands of the buttons; they have no key gesture. Command.RegisterBindings binds each to
        /// the handler named after it.
        /// </summary>
        public static readonly Command CmdUpload = Command.Create("CmdUpload", ModifierKeys.None, Key.None);
        public static readonly Command CmdReadNames = Command.Create("CmdReadNames", ModifierKeys.None, Key.None);
        public static readonly Command CmdWriteNames = Command.Create("CmdWriteNames", ModifierKeys.None, Key.None);
        public static readonly Command CmdReadScenes = Command.Create("CmdReadScenes", ModifierKeys.None, Key.None);
        public static readonly Command CmdReadFx = Command.Create("CmdReadFx", ModifierKeys.None, Key.None);
        public static readonly Command CmdReadTpl = Command.Create("CmdReadTpl", ModifierKeys.None, Key.None);
        public static readonly Command CmdClearXml = Command.Create("CmdClearXml", ModifierKeys.None, Key.None);
        public static readonly Command CmdInputSettings = Command.Create("CmdInputSettings", ModifierKeys.None, Key.None);
        public static readonly Command CmdHelp = Command.Create("CmdHelp", ModifierKeys.None, Key.None);

        /// <summary>
        /// Creates the view, hands its dispatcher to UIAction and binds the commands.
        /// </summary>
        public MainDialog()
        {
            InitializeComponent();
            // Model events raised from worker threads are handed to this view's thread.
            UIAction.Dispatcher = Dispatcher;
            Command.RegisterBindings(this);

            chkIpTransfer.Content = XmlLangDictionary.Get("CHECKBOX_IPTRANSFER", "IP transfer");
            btnUpload.Content = XmlLangDictionary.Get("BUTTON_UPLOAD", "Upload");
            btnReadNames.Content = XmlLangDictionary.Get("BUTTON_READNAMES", "Read names");
            btnWriteNames.Content = XmlLangDictionary.Get("BUTTON_WRITENAMES", "Write names");
            btnReadScenes.Content = XmlLangDictionary.Get("BUTTON_READSCENES", "Read scenes");
            btnReadFx.Content = XmlLangDictionary.Get("BUTTON_READFX", "Read effects");
            btnReadTpl.Content = XmlLangDictionary.Get("BUTTON_READTPL", "Read templates");
            btnClearXml.Content = XmlLangDictionary.Get("BUTTON_CLEARXML", "Clear");
            btnInputSettings.Content = XmlLangDictionary.Get("BUTTON_INPUTSETTINGS", "Input settings");
            btnHelp.Content = XmlLangDictionary.Get("BUTTON_HELP", "Help");
            btnAbout.Content = XmlLangDictionary.Get("BUTTON_ABOUT", "About");
            tabCommissioning.Header = XmlLangDictionary.Get("TAB_COMMISSIONING", "Commissioning");
            tabReport.Header = XmlLangDictionary.Get("TAB_REPORT", "Report");
            tabDescriptions.Header = XmlLangDictionary.Get("TAB_DESCRIPTIONS", "Descriptions");
            tabNotes.Header = XmlLangDictionary.Get("TAB_NOTES", "Project notes");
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

        #region Device operations
        /// <summary>
        /// Runs a device operation of the channel manager in the background with the view model as
        /// progress indicator. The view is disabled until the operation has ended, so no second
        /// operation can start meanwhile.
        /// </summary>
        private void RunDeviceTask(Action<ChannelManager, IProgressIndicator> theWork)
        {
            var vm = DataContext as DaliDcaVM;
            if (vm != null)
            {
                var task = new ProgressTask(vm);
                task.DoWork += (worker, args) => theWork(vm.ActiveDevice, worker as IProgressIndicator);
                task.RunWorkerCompleted += (worker, args) => IsEnabled = true;
                task.RunWorkerAsync();
                IsEnabled = false;
            }
        }

        private void CmdUpload_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RunDeviceTask((mgr, indicator) => mgr.Upload(indicator));
        }

        private void CmdReadNames_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RunDeviceTask((mgr, indicator) => mgr.ReadNames(indicator));
        }

        private void CmdWriteNames_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RunDeviceTask((mgr, indicator) => mgr.WriteNames(indicator));
        }

        private void CmdReadScenes_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RunDeviceTask((mgr, indicator) => mgr.ReadScenes(indicator));
        }

        private void CmdReadFx_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RunDeviceTask((mgr, indicator) => mgr.ReadFx(indicator));
        }

        private void CmdReadTpl_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            RunDeviceTask((mgr, indicator) => mgr.ReadTpl(indicator));
        }

        /// <summary>
        /// Deletes the add-in's data of every channel from the project, after the user confirmed it.
        /// </summary>
        private void CmdClearXml_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (ShowMessageBox(XmlLangDictionary.Get("MSGBOX_CLEAR_CONFIRM", "All configuration data of the device will be deleted from the project!\nAre you sure?"),
                               XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                RunDeviceTask((mgr, indicator) => mgr.ClearXML(indicator));
            }
        }

        /// <summary>
        /// The first DALI input of the active channel that the gateway reported, or null.
        /// </summary>
        private DevInput FirstDevInput => (DataContext as DaliDcaVM)?.ActiveDevice.ActiveChannel.DevInputs.FirstOrDefault(theInput => theInput.HasInstances);

        /// <summary>
        /// Opens the memory bank settings of the first DALI input of the active channel.
        /// </summary>
        private void CmdInputSettings_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            new CustomSettings(FirstDevInput, (DataContext as DaliDcaVM).ActiveDevice) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void CmdInputSettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = FirstDevInput != null;
        }

        private void CmdHelp_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            (DataContext as DaliDcaVM)?.ActiveDevice.Context?.ShowAppHelp();
        }
        #endregion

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
