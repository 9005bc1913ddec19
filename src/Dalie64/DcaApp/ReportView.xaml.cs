/*
 * Shows the active device's report in a grid with labelled figures, and runs export, refresh,
 * status reads and per-device tests from it. Each device job runs on a ProgressTask built on the
 * main view's progress indicator. The handler disables this view, the job works on the worker
 * thread, and the shared BackgroundWork_Completed enables the view again and shows any error the
 * job let out. Handlers expect a ChannelManager as DataContext and do nothing without one. The
 * four routed commands share Cmd_CanExecute, and their Execute handlers each end in a background
 * job.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading;
using Dalie64.DcaApp.Reports;
using Cur = Dalie64.Localization.XmlLangDictionary;

namespace Dalie64.DcaApp
{
    public partial class ReportView : UserControl
    {
        #region Variables
        /// <summary>
        /// Row whose details panel was last opened by a double-click, or null. It is collapsed
        /// before another row opens, so at most one row shows details this way.
        /// </summary>
        private DataGridRow         mVisibleDetailRow;

        // Define the Commands
        public static readonly Command CmdFuncTest = Command.Create("CmdFuncTest", ModifierKeys.None, Key.None);
        /// <summary>
        /// Like CmdFuncTest, created with no modifier and no key. Each command has an Execute and a
        /// CanExecute handler below named after it.
        /// </summary>
        public static readonly Command CmdLongTest = Command.Create("CmdLongTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdBatteryTest = Command.Create("CmdBatteryTest", ModifierKeys.None, Key.None);
        public static readonly Command CmdUpdateResult = Command.Create("CmdUpdateResult", ModifierKeys.None, Key.None);
        #endregion

        #region Events
        /// <summary>
        /// Fills the localized figure labels, each key paired with its English text. Sizing and
        /// context setup are left to the Loaded handler, when Parent is known.
        /// </summary>
        public ReportView()
        {
            this.InitializeComponent();
            // Labels of the report's figures beside the grid.
            this.lblLampCount.Text = Cur.Get("REPORT_LAMPS", "Lamps:");
            this.lblEcgCount.Text = Cur.Get("REPORT_ECGS", "ECGs:");
            this.lblConverterCount.Text = Cur.Get("REPORT_CONVERTERS", "Converters:");
            this.lblLampErrorCount.Text = Cur.Get("REPORT_LAMP_ERRORS", "Lamp errors:");
            this.lblEcgErrorCount.Text = Cur.Get("REPORT_ECG_ERRORS", "ECG errors:");
            this.lblConverterErrorCount.Text = Cur.Get("REPORT_CONVERTER_ERRORS", "Converter errors:");
            this.lblLampFailRate.Text = Cur.Get("REPORT_LAMP_FAILRATE", "Lamp fail rate:");
            this.lblEcgFailRate.Text = Cur.Get("REPORT_ECG_FAILRATE", "ECG fail rate:");
            this.lblConverterFailRate.Text = Cur.Get("REPORT_CONVERTER_FAILRATE", "Converter fail rate:");
            this.lblTotalFailRate.Text = Cur.Get("REPORT_TOTAL_FAILRATE", "Total fail rate:");
            this.Loaded += new RoutedEventHandler(this.ReportView_Loaded);
        }

        private void ReportView_Loaded(object sender, RoutedEventArgs e)
        {
            #region Initialize the context
            if (this.Parent != null)
            {
                // Inside a ScrollViewer the control takes the viewport's size once per load.
                // Resizing the viewer later does not resize it here.
                if (this.Parent is ScrollViewer)
                {
                    this.Width = (this.Parent as ScrollViewer).ViewportWidth;
                    this.Height = (this.Parent as ScrollViewer).ViewportHeight;
                }
            }
            // Without an inherited context, the parent must be a MainDialog whose DataContext is a
            // DaliDcaVM. Its ActiveDevice becomes this view's context, which the handlers below
            // read as a ChannelManager.
            if (this.DataContext == null)
            {
                // Take the active device from the parent's DataContext
                this.DataContext = ((this.Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }
            #endregion

            #region Register command bindings
            // Bindings are registered on Loaded, after the DataContext fallback above has run.
            Command.RegisterBindings(this);
            #endregion
        }

        private void ReportExport_Click(object sender, RoutedEventArgs e)
        {
            ChannelManager channelMgr = this.DataContext as ChannelManager;
            if (channelMgr != null)
            {
                Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
                saveDialog.Title = Cur.Get("DIALOG_EXPORT_TITLE", "Export");
                saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
                // FilterIndex is 1-based, so 1 preselects the xml filter.
                saveDialog.FilterIndex = 1;
                bool? res = saveDialog.ShowDialog();
                // ShowDialog returns a nullable bool; work starts only on a true result with a
                // non-empty file name.
                if (res.HasValue && res.Value && !string.IsNullOrEmpty(saveDialog.FileName))
                {
                    // The indicator is the main view's DataContext, reached through the channel
                    // manager. The cast throws if that object does not implement
                    // IProgressIndicator.
                    var backgroundWorker = new ProgressTask((IProgressIndicator)channelMgr.Context.View.DataContext);
                    // Serializing and saving run on the worker thread with the captured file name
                    // and are not wrapped in try. A failure therefore reaches
                    // BackgroundWork_Completed as e.Error.
                    backgroundWorker.DoWork += new DoWorkEventHandler((worker, param) =>
                    {
                        (param.Argument as ChannelManager).ActiveChannel.Report.Serialize().Save(saveDialog.FileName);
                    });
                    backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWork_Completed);
                    // The ChannelManager goes in as the worker argument and comes back as
                    // param.Argument.
                    backgroundWorker.RunWorkerAsync(this.DataContext);
                    this.IsEnabled = false;
                }
            }
        }

        private void ReportRefresh_Click(object sender, RoutedEventArgs e)
        {
            ChannelManager channelMgr = this.DataContext as ChannelManager;
            if (channelMgr != null)
            {
                var backgroundWorker = new ProgressTask((IProgressIndicator)channelMgr.Context.View.DataContext);
                // RetrieveReportData is the worker body. It catches its own errors, so refresh
                // failures are shown there rather than through e.Error.
                backgroundWorker.DoWork += new DoWorkEventHandler(this.RetrieveReportData);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWork_Completed);
                backgroundWorker.RunWorkerAsync(this.DataContext);
                this.IsEnabled = false;
            }
        }

        /// <summary>
        /// Loads the whole report of the active channel over one connection and passes the sending
        /// task to LoadReportData as its progress indicator. Any exception is shown as an error box
        /// from the worker, and the job then ends normally.
        /// </summary>
        private void RetrieveReportData(object sender, DoWorkEventArgs e)
        {
            ChannelManager channelMgr = e.Argument as ChannelManager;
            if (channelMgr != null)
            {
                try
                {
                    // The using block disposes the connection even when loading throws.
                    using (DeviceConnection conn = channelMgr.GetConnection(true))
                    {
                        channelMgr.ActiveChannel.LoadReportData(conn, sender as IProgressIndicator);
                    }
                }
                catch (Exception ex)
                {
                    (sender as IProgressIndicator).ShowMessageBox(ex.Message,
                        Cur.Get("DIALOG_CAPTION_ERROR","Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// Shared completion handler for every background job started from this view; it restores
        /// input and shows through the task's indicator an error that the job let out (the export
        /// lets out a failure to serialize or write the file).
        /// </summary>
        private void BackgroundWork_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // Input is restored first, whether the job succeeded, failed or returned early.
            this.IsEnabled = true;
            if (e.Error != null)
            {
                (sender as IProgressIndicator).ShowMessageBox(e.Error.Message,
                    Cur.Get("DIALOG_CAPTION_ERROR","Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        private void DataGridRow_DblClicked(object sender, MouseButtonEventArgs e)
        {
            // The item comes from the grid's selection, while sender is the double-clicked row.
            // Nothing happens without a selected ReportItem.
            ReportItem item = dgReport.SelectedItem as ReportItem;
            if (item != null)
            {
                if (this.mVisibleDetailRow != null)
                {
                    this.mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
                }
                // Initial load info from converter
                ChannelManager channelMgr = this.DataContext as ChannelManager;
                // Status is re-read only when the item recommends it and the channel is not busy.
                // That read runs as its own background job, while the details open at once.
                if (item.UpdateRecommended && !channelMgr.ActiveChannel.IsBusy)
                {
                    RetrieveReportStatus(item);
                }
                DataGridRow row = sender as DataGridRow;
                // Toggle example: double-clicking A opens A; then B collapses A and opens B; B
                // again leaves it collapsed and clears the field.
                if (this.mVisibleDetailRow != row)
                {
                    row.DetailsVisibility = Visibility.Visible;
                    this.mVisibleDetailRow = row;
                }
                else
                {
                    this.mVisibleDetailRow = null;
                }
            }
        }

        /// <summary>
        /// Reads the converter status of one item in the background. Like the other jobs, it
        /// disables the view until BackgroundWork_Completed, so no test starts while it reads.
        /// </summary>
        private void RetrieveReportStatus(ReportItem theItem)
        {
            if (theItem != null)
            {
                var contextObj = this.DataContext;
                var mgr = contextObj as ChannelManager;
                if (mgr != null)
                {
                    var backgroundWorker = new ProgressTask((IProgressIndicator)mgr.Context.View.DataContext);
                    backgroundWorker.DoWork += new DoWorkEventHandler((worker, param) =>
                    {
                        try
                        {
                            using (DeviceConnection conn = mgr.GetConnection(true))
                            {
                                // Property addresses are 1-based: item Index 0 is read at address
                                // 1, and Index 5 at address 6.
                                var data = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(theItem.Index + 1), 1);
                                // A reply whose length differs from the status size is dropped,
                                // and the item keeps its old state.
                                if (data.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                                {
                                    return;
                                }
                                theItem.updateState(data);
                            }
                        }
                        catch (Exception ex)
                        {
                            (worker as IProgressIndicator).ShowMessageBox(ex.Message,
                                Cur.Get("DIALOG_CAPTION_ERROR","Error"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                        }
                    });
                    backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWork_Completed);
                    // The job reads the captured mgr and theItem, not this argument.
                    backgroundWorker.RunWorkerAsync(this.DataContext);
                    this.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Runs one test on the device behind theItem. A battery test is sent at once. A converter
        /// or long-duration test first reads the converter status and is sent only when that same
        /// test is neither pending nor running. After sending, the worker waits for the answer and,
        /// except for battery tests, re-reads the status into the item.
        /// </summary>
        private void Cmd_ExecTest(object theSender, ReportItem theItem, ETSParameters.DeviceCommand theTest)
        {
            ChannelManager channelMgr = this.DataContext as ChannelManager;
            if (channelMgr != null)
            {
                var backgroundWorker = new ProgressTask((IProgressIndicator)channelMgr.Context.View.DataContext);
                backgroundWorker.DoWork += new DoWorkEventHandler((worker, param) =>
                {
                    object[] args = param.Argument as object[];
                    ChannelManager mgr = args[0] as ChannelManager;
                    ReportItem item = (ReportItem)args[1];
                    try
                    {
                        // item.Index selects the DevECG; the device's own Index then gives the
                        // property address and the command parameter.
                        DevECG dev = mgr.ActiveChannel.DevECGs[item.Index];
                        using (DeviceConnection conn = mgr.GetConnection(true))
                        {
                            byte[] data = null;
                            // Other tests stay blocked unless a status read of the right length
                            // clears them; otherwise the pending message below is shown.
                            bool runTest = (theTest == ETSParameters.DeviceCommand.BatteryTest);
                            if (!runTest)
                            {
                                data = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(dev.Index + 1), 1);
                                if (data.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                                {
                                    item.updateState(data);
                                    // The conditional binds looser than &&. For ConverterTest only
                                    // the FT flags count, and any other command is true only if it
                                    // is LongDurationTest with both DT flags clear.
                                    runTest = (theTest == ETSParameters.DeviceCommand.ConverterTest) ? 
                                            (!item.IsPendingFT && !item.IsRunningFT) : (theTest == ETSParameters.DeviceCommand.LongDurationTest) &&
                                            (!item.IsPendingDT && !item.IsRunningDT);
                                }
                            }
                            if (runTest)
                            {
                                // Send the run-test command
                                var param2 = new ETSParameters.CommandProp();
                                param2.Cmd = (ETSParameters.DeviceCommand)theTest;
                                // The cast keeps the low 8 bits of the device's 0-based index.
                                param2.Param1 = (byte)dev.Index;
                                param2.Param2 = 0;
                                if (mgr.ActiveChannel.SendCommand(param2, conn))
                                {
                                    // The answer is awaited only if SendCommand reported success;
                                    // a failed send still reaches the status re-read.
                                    mgr.ActiveChannel.WaitForAnswer(conn, 0, worker as IProgressIndicator);
                                }
                                if (theTest != ETSParameters.DeviceCommand.BatteryTest)
                                {
                                    // Status is re-read one second after the command; the pause
                                    // blocks the worker thread, not the UI.
                                    System.Threading.Thread.Sleep(1000);
                                    // Retrieve the report state from the converter
                                    data = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(dev.Index + 1), 1);
                                    if (data.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                                    {
                                        item.updateState(data);
                                    }
                                }
                            }
                            else
                            {
                                // Test is already pending
                                (worker as IProgressIndicator).ShowMessageBox(Cur.Get("MSGBOX_REPORT_PENDING","A test is already scheduled/running"),
                                    Cur.Get("DIALOG_CAPTION_INFO","Information"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        (worker as IProgressIndicator).ShowMessageBox(ex.Message,
                            Cur.Get("DIALOG_CAPTION_ERROR","Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                });
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWork_Completed);
                // Manager and item travel as an object array, read back as args[0] and args[1].
                backgroundWorker.RunWorkerAsync(new object[] { this.DataContext, theItem });
                this.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shared by all four CanExecute handlers. It returns true only for an idle, connected
        /// ChannelManager with a selected ReportItem whose Index lies in 0..63 and whose device has
        /// Type 1. The range check comes before DevECGs is indexed, so Index 64 gives false without
        /// touching the list.
        /// </summary>
        private bool Cmd_CanExecute()
        {
            bool reply = false;
            ChannelManager channelMgr = this.DataContext as ChannelManager;
            if (channelMgr != null && !channelMgr.IsBusy && channelMgr.IsConnectionAvailable)
            {
                ReportItem item = dgReport.SelectedItem as ReportItem;
                if (item != null && item.Index >= 0 && item.Index < 64)
                {
                    reply = (channelMgr.ActiveChannel.DevECGs[item.Index].Type == 1);
                }
            }
            return reply;
        }

        /// <summary>
        /// Acts only when the command's source element has the ChannelManager as DataContext and a
        /// ReportItem is selected. The event is marked handled either way.
        /// </summary>
        private void CmdFuncTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ReportItem item = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
            {
                item = dgReport.SelectedItem as ReportItem;
            }
            if (item != null)
            {
                this.Cmd_ExecTest(sender, item, ETSParameters.DeviceCommand.ConverterTest);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Only the grid itself as original source enables the command; a command raised from any
        /// other element stays disabled.
        /// </summary>
        private void CmdFuncTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Check the source
            e.CanExecute = (e.OriginalSource == dgReport) && this.Cmd_CanExecute();
            e.Handled = true;
        }

        /// <summary>
        /// Same flow as CmdFuncTest_Execute, asking for a long-duration test.
        /// </summary>
        private void CmdLongTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ReportItem item = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
            {
                item = dgReport.SelectedItem as ReportItem;
            }
            if (item != null)
            {
                this.Cmd_ExecTest(sender, item, ETSParameters.DeviceCommand.LongDurationTest);
            }
            e.Handled = true;
        }
        private void CmdLongTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Check the source
            e.CanExecute = (e.OriginalSource == dgReport) && this.Cmd_CanExecute();
            e.Handled = true;
        }

        /// <summary>
        /// Same flow, but battery tests skip the pending check in Cmd_ExecTest.
        /// </summary>
        private void CmdBatteryTest_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ReportItem item = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
            {
                item = dgReport.SelectedItem as ReportItem;
            }
            if (item != null)
            {
                this.Cmd_ExecTest(sender, item, ETSParameters.DeviceCommand.BatteryTest);
            }
            e.Handled = true;
        }
        private void CmdBatteryTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Check the source
            e.CanExecute = (e.OriginalSource == dgReport) && this.Cmd_CanExecute();
            e.Handled = true;
        }

        /// <summary>
        /// Reads the stored test result for the selected item, rather than the converter status,
        /// and passes it to updateData. A reply of the wrong length is ignored.
        /// </summary>
        private void CmdUpdateResult_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ReportItem item = null;
            ChannelManager channelMgr = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
            {
                item = dgReport.SelectedItem as ReportItem;
                // The manager comes from the source element's context. It is set only together
                // with item, so the item check below guards its use too.
                channelMgr = (e.OriginalSource as FrameworkElement).DataContext as ChannelManager;
            }
            if (item != null)
            {
                var backgroundWorker = new ProgressTask((IProgressIndicator)channelMgr.Context.View.DataContext);
                backgroundWorker.DoWork += new DoWorkEventHandler((worker, param) =>
                {
                    try
                    {
                        using (DeviceConnection conn = channelMgr.GetConnection(true))
                        {
                            // Same 1-based addressing as the status reads: item Index 2 is read at
                            // address 3.
                            var data = conn.ReadProperty(DeviceConnection.PropertyType.PropertyTypeTestResult, (ushort)(item.Index + 1), 1);
                            if (data.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeTestResult))
                            {
                                return;
                            }
                            item.updateData(data);
                        }
                    }
                    catch (Exception ex)
                    {
                        (worker as IProgressIndicator).ShowMessageBox(ex.Message,
                            Cur.Get("DIALOG_CAPTION_ERROR","Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                });
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BackgroundWork_Completed);
                backgroundWorker.RunWorkerAsync(this.DataContext);
                this.IsEnabled = false;
            }
            // Marked handled even when no item was found and nothing ran.
            e.Handled = true;

        }
        /// <summary>
        /// Same gate as the test commands.
        /// </summary>
        private void CmdUpdateResult_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Check the source
            e.CanExecute = (e.OriginalSource == dgReport) && this.Cmd_CanExecute();
            e.Handled = true;
        }

        #endregion
    }
}
