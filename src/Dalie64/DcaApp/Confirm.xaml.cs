/*
 * Shows a modal confirmation dialog and returns its optional check boxes to the caller as a
 * numeric code. The boxes are keep unknown, delete short addresses, take over and group
 * assignment. Every static confirmAction overload ends in confirmActionEx, which builds the
 * window, hides the options its flags turn off, shows it modally and then reads the boxes. On load
 * the three option boxes are cleared and the group combo box is filled from the data context. When
 * both are visible, take-over and group assignment are made mutually exclusive through
 * Validate_Checked, which confirmActionEx unhooks once the dialog closes.
 */
using Dalie64.Localization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Interaction logic for Confirm.xaml
    /// </summary>
    public partial class Confirm : Window
    {

        public Confirm(object theContext)
        {
            InitializeComponent();
            // A non-null context always replaces the DataContext. A null one is stored only when
            // no DataContext is set yet, so an existing context is kept.
            if(DataContext == null || theContext != null)
                DataContext = theContext;
            Loaded += Confirm_Loaded;
        }

        private void Confirm_Loaded(object sender, RoutedEventArgs e)
        {
            checkKeepUnknown.IsChecked = false;
            checkDeleteShortAdr.IsChecked = false;
            checkTakeOver.IsChecked = false;

            // The combo box is filled only once, and only when there is a context. That context
            // must be a ChannelManager for the cast to yield a usable object.
            if (comboGroupSelector.Items.Count == 0 && DataContext != null)
            {                
                foreach(var grp in (DataContext as ChannelManager).ActiveChannel.Groups)
                {
                    comboGroupSelector.Items.Add(grp.DisplayName);
                }
                // GroupAssignNumber depends on this order: the active channel's groups first, then
                // SINGLES, then UNASSIGNED last, which is selected by default.
                comboGroupSelector.Items.Add(Group.SINGLES.DisplayName);
                comboGroupSelector.Items.Add(Group.UNASSIGNED.DisplayName);
                comboGroupSelector.SelectedIndex = comboGroupSelector.Items.Count - 1;
            }

            if (checkTakeOver.Visibility == Visibility.Visible && checkGroupAssign.Visibility == Visibility.Visible)
            {
                checkTakeOver.Checked += Validate_Checked;
                checkGroupAssign.Checked += Validate_Checked;
            }
        }

        /// <summary>
        /// Reacts to Checked only, so unchecking one box never touches the other. Clearing the
        /// other box raises Unchecked, not Checked, so this handler is not re-entered.
        /// </summary>
        private void Validate_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == checkTakeOver)
            {
                if (TakeOver)
                {
                    if (checkGroupAssign.IsChecked.HasValue)
                    {
                        if (checkGroupAssign.IsChecked.Value)
                        {
                            checkGroupAssign.IsChecked = false;
                        }
                    }
                }
            }
            else if (sender == checkGroupAssign)
            {
                if (checkGroupAssign.IsChecked.Value)
                {
                    if (checkTakeOver.IsChecked.HasValue)
                    {
                        if (checkTakeOver.IsChecked.Value)
                        {
                            checkTakeOver.IsChecked = false;
                        }
                    }
                }
            }
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// An indeterminate (null) check state counts as false in each of these properties.
        /// </summary>
        public bool KeepUnknown => checkKeepUnknown.IsChecked.HasValue ? checkKeepUnknown.IsChecked.Value : false;
        public bool DeleteShortAdr => checkDeleteShortAdr.IsChecked.HasValue ? checkDeleteShortAdr.IsChecked.Value : false;
        /// <summary>
        /// Also false when nothing is selected in the combo box, for example when it was never
        /// filled because no context was given.
        /// </summary>
        public bool HasGroupAssignNumber => (checkGroupAssign.IsChecked.HasValue && comboGroupSelector.SelectedItem != null) ? checkGroupAssign.IsChecked.Value : false;
        public int GroupAssignNumber
        {
            get
            {
                int addr = 0;
                // Maps the combo index to an address. With three groups, indices 0 to 2 give 1 to
                // 3, SINGLES at index 3 gives 4, and UNASSIGNED at the last index gives 0, as does
                // an unchecked box.
                if(HasGroupAssignNumber && comboGroupSelector.SelectedIndex != comboGroupSelector.Items.Count - 1)
                {
                    addr = comboGroupSelector.SelectedIndex + 1;
                }
                return addr;
            }
        }
        public bool TakeOver => checkTakeOver.IsChecked.HasValue ? checkTakeOver.IsChecked.Value : false;

        public static int confirmAction(string theCaption, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true)
        {
            return confirmAction(theCaption, theText, showKeepUnknown, showDelShortAdr, false);
        }

        public static int confirmAction(string theCaption, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true, bool forInputs = false)
		{
            byte addr = 0; 
            // Group assignment and take-over stay hidden here, and the group address is discarded.
            return confirmAction(theCaption, out addr, theText, showKeepUnknown, showDelShortAdr, false, false, forInputs);
        }

        public static int confirmAction(string theCaption, out byte theGroupAddr, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true, bool showGroupAssign = true, bool showTakeOver = false, bool forInputs = false)
        {
            // Without a context the combo box stays empty, so the group address comes back as 0.
            return confirmActionEx(null, theCaption, out theGroupAddr, theText, showKeepUnknown, showDelShortAdr, showGroupAssign, showTakeOver, forInputs);
        }

        public static int confirmActionEx(object theContext, string theCaption, out byte theGroupAddr, string theText = null, bool showKeepUnknown = true, bool showDelShortAdr = true, bool showGroupAssign = true, bool showTakeOver = false, bool forInputs = false)
        {
            Confirm msgBox = new Confirm(theContext);

            if (!string.IsNullOrEmpty(theCaption))
            {
                msgBox.Title = theCaption;
            }
            if (!string.IsNullOrEmpty(theText))
            {
                msgBox.textMessage.Text = theText;
            }
            // The box is relabelled for inputs only when it is shown.
            if (!showKeepUnknown)
            {
                msgBox.checkKeepUnknown.Visibility = Visibility.Collapsed;
            }
            else if (forInputs)
            {
                msgBox.checkKeepUnknown.Content = XmlLangDictionary.Get("MSGBOX_CHECK_KEEPMD", "Keep already assigned MDs");
            }
            if (!showDelShortAdr)
            {
                msgBox.checkDeleteShortAdr.Visibility = Visibility.Collapsed;
            }
            msgBox.checkTakeOver.Visibility = showTakeOver ? Visibility.Visible : Visibility.Collapsed;
            // The box is unchecked before its parent is hidden, so a hidden option cannot report
            // true. The parent must be a DockPanel for the cast to work.
            if (!showGroupAssign)
            {
                msgBox.checkGroupAssign.IsChecked = false;
                (msgBox.checkGroupAssign.Parent as DockPanel).Visibility = Visibility.Collapsed;
            }

            msgBox.ShowDialog();

            // The out value must be set on every path, so a cancelled dialog also reports 0.
            theGroupAddr = 0;

            if (msgBox.checkTakeOver.Visibility == Visibility.Visible)
            {
                msgBox.checkTakeOver.Checked -= msgBox.Validate_Checked;
                msgBox.checkGroupAssign.Checked -= msgBox.Validate_Checked;
            }

            // Cancel, or closing the window, returns -1. On OK with take-over shown, the code is 1
            // or 0 and the other boxes are ignored. Otherwise bit 0 is KeepUnknown and bit 1 is
            // DeleteShortAdr, so both checked gives 1 | 2 = 3.
            if (msgBox.DialogResult != null && msgBox.DialogResult.Value)
            {
                int ret = 0;
                if (msgBox.checkTakeOver.Visibility == Visibility.Visible)
                {
                    ret = msgBox.TakeOver ? 1 : 0;
                }
                else
                {
                    ret = msgBox.KeepUnknown ? 1 : 0;
                    ret |= msgBox.DeleteShortAdr ? 2 : 0;
                }
                if (showGroupAssign)
                {
                    theGroupAddr = ((byte)msgBox.GroupAssignNumber);
                }
                return ret;
            }

            return -1;
        }

    }
}
