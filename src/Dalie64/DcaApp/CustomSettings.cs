/*
 * Reads or writes one byte in a device memory bank through the active channel of the
 * ChannelManager passed in as data context. The constructor keeps the device input and the
 * context. Both handlers parse the bank and the address from text boxes and accept only banks 2 to
 * 199. They then open a connection and send a MemoryBankCmd with Target 3 and the device's Index.
 * Reading also waits for an eight-byte answer and shows its fifth byte in the value box. A
 * DcaException is shown in a message box titled Sync Error.
 */
namespace Dalie64.DcaApp
{
    using System;
    using System.Threading;
    using System.Windows;
    using Dalie64.Localization;

    /// <summary>
    /// Interaction logic for CustomSettings.xaml
    /// </summary>
    public partial class CustomSettings : Window
    {
        #region mitglieder, konstruktor

        /// <summary>
        /// Device whose Index selects the target of every command; while it is null, both handlers
        /// do nothing.
        /// </summary>
        private DevInput mDUT = null;

        public CustomSettings(DevInput theControl, object theContext)
        {
            this.InitializeComponent();

            this.Title = XmlLangDictionary.Get("DIALOG_CUSTOMSET_TITLE", "Custom Settings");

            this.mDUT = theControl;

            // Both handlers cast this to ChannelManager, so a context of any other type makes them
            // return without doing anything.
            this.DataContext = theContext;

            this.Loaded += new RoutedEventHandler(this.CustomSettings_Loaded);
        }

        #endregion

        #region events, inhalte, anzeigen, wegacken

        /// <summary>
        /// Subscribed in the constructor but has no body, so loading the window starts no device
        /// traffic.
        /// </summary>
        private void CustomSettings_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return true for a caller that opened this window modally.
            this.DialogResult = true;
            this.Close();
        }

        #region inputs

        private void WriteSettings_Click(object sender, RoutedEventArgs e)
        {
            if (this.mDUT != null)
            {
                var dataContext = this.DataContext as ChannelManager;
                if (dataContext != null)
                {
                    try
                    {
                        // Convert.ToByte throws on empty, non-numeric or out-of-range text such as
                        // "256". The last catch below ignores that, so nothing is written; a device
                        // failure while connecting or sending is shown.
                        byte bankNo = Convert.ToByte(this.textBank.Text);
                        byte addr = Convert.ToByte(this.textAddr.Text);
                        byte value = Convert.ToByte(this.textValue.Text);

                        // Banks outside 2 to 199, such as 0, 1 or 200, are skipped without any
                        // message.
                        if (bankNo >= 2 &&
                            bankNo <= 199)
                        {
                            // The using block disposes the connection after the send, even when
                            // SendCommand throws.
                            using (var connection = dataContext.GetConnection(true))
                            {
                                var control = dataContext.ActiveChannel;

                                // Result carries the lock checkbox: checked gives 1, while
                                // unchecked or indeterminate (IsChecked null) gives 0.
                                ETSParameters.MemoryBankCmd cmd = new ETSParameters.MemoryBankCmd()
                                {
                                    CmdFunc = ETSParameters.DeviceExtCommand.SetMemoryBank,
                                    BankNo = bankNo,
                                    Addr = addr,
                                    Result = (byte)(this.lockWrite.IsChecked == true ? 1 : 0),
                                    Value = value,
                                    Target = 3,
                                    Index = (byte)this.mDUT.Index
                                };
                                // The write sends and returns at once; unlike the read, it waits
                                // for no answer.
                                control.SendCommand(cmd, connection);
                            }
                        }
                    }
                    catch (DcaException ex)
                    {
                        dataContext.Context.View.ShowMessageBox(ex.Message,
                                                                XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                                MessageBoxButton.OK,
                                                                MessageBoxImage.Error);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void ReadSettings_Click(object sender, RoutedEventArgs e)
        {
            if (this.mDUT != null)
            {
                var dataContext = this.DataContext as ChannelManager;
                if (dataContext != null)
                {
                    // Declared outside the try so the parsed values stay usable after the parse
                    // block returns on failure.
                    byte bankNo;
                    byte addr;
                    // As in the write, a parse failure does nothing, and a device failure while
                    // sending or waiting is shown below.
                    try
                    {
                        bankNo = Convert.ToByte(this.textBank.Text);
                        addr = Convert.ToByte(this.textAddr.Text);
                    }
                    catch
                    {
                        return;
                    }

                    if (bankNo >= 2 &&
                        bankNo <= 199)
                    {
                        try
                        {
                            using (var connection = dataContext.GetConnection(true))
                            {
                                // The read request carries Result 128 and Value 0, where a write
                                // carries the lock flag and the new byte.
                                dataContext.ActiveChannel.SendCommand(
                                    new ETSParameters.MemoryBankCmd
                                    {
                                        CmdFunc = ETSParameters.DeviceExtCommand.ReadMemoryBank,
                                        BankNo = bankNo,
                                        Addr = addr,
                                        Result = 128,
                                        Value = 0,
                                        Target = 3,
                                        Index = (byte)this.mDUT.Index
                                    },
                                    connection);

                                // Blocks the UI thread for 100 ms after the send and before the
                                // answer is awaited.
                                Thread.Sleep(100);

                                byte[] answer = null;
                                // Only an answer of exactly eight bytes is used; a failed wait, a
                                // null answer or any other length leaves the value box unchanged.
                                if (dataContext.ActiveChannel.WaitForExtAnswer(connection, 10, null, out answer, string.Empty)
                                    && answer != null && answer.Length == 8)
                                {
                                    // The fifth byte is shown in decimal, so a byte 0x2A appears
                                    // as "42".
                                    this.textValue.Text = Convert.ToString(answer[4]);
                                }
                            }
                        }
                        catch (DcaException ex)
                        {
                            dataContext.Context.View.ShowMessageBox(ex.Message,
                                                                    XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"),
                                                                    MessageBoxButton.OK,
                                                                    MessageBoxImage.Error);
                        }
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
