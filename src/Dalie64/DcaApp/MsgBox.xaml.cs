/*
 * Modal OK/Cancel dialog with a checkbox. The static showDialog opens it and blocks until the
 * dialog closes. It then writes the checkbox state back to the device wrapper and returns true
 * only for OK.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dalie64.DcaApp
{
    public partial class MsgBox : Window
    {
        public MsgBox() : this(string.Empty, string.Empty) { }

        public MsgBox(string theCaption, string theMessage)
        {
            InitializeComponent();
            this.Message = theMessage;
            this.Title = theCaption;
            this.Loaded += new RoutedEventHandler(this.Confirm_Loaded);
        }

        #region Properties

        public string Message { get; private set; }

        #endregion

        #region Events

        private void Confirm_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Local functions
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult ends the modal wait. The
            // true value here is what showDialog reports as confirmation.
            this.DialogResult = new Nullable<bool>(true);
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = new Nullable<bool>(false);
            this.Close();
        }

        public bool SkipNotification
        {
            // IsChecked is nullable, so an indeterminate checkbox counts as not skipping.
            get { return checkNotify.IsChecked.HasValue ? checkNotify.IsChecked.Value : false; }
        }

        static public bool showDialog(DeviceWrapper theContext, string theCaption, string theMessage)
        {
            var msg = new MsgBox(theCaption, theMessage);
            msg.ShowDialog();
            // This is written on OK and Cancel alike, so a ticked box turns notifications off
            // either way.
            theContext.AllowNotification = !msg.SkipNotification;
            return msg.DialogResult.HasValue && msg.DialogResult.Value;
        }
        #endregion
    }
}
