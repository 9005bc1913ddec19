using System;
using System.Windows;
using Dalie64.Localization;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Asks for a new description text of an item. The text is limited to the length that the
    /// ETS description parameter holds.
    /// </summary>
    public partial class SetDescriptionDlg : Window
    {
        /// <summary>
        /// Creates the dialog with the given title and the current description (null for none).
        /// </summary>
        public SetDescriptionDlg(string theTitle, string theDescription)
        {
            InitializeComponent();
            Title = theTitle;
            textDescription.MaxLength = ControllerItem.MAX_DESC_LENGTH;
            textDescription.Text = theDescription ?? string.Empty;
            btnOK.Content = XmlLangDictionary.Get("BUTTON_OK", "OK");
            btnCancel.Content = XmlLangDictionary.Get("BUTTON_CANCEL", "Cancel");
            Loaded += (s, e) => { textDescription.Focus(); textDescription.SelectAll(); };
        }

        /// <summary>
        /// The text entered by the user.
        /// </summary>
        public string Description => textDescription.Text;

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = new Nullable<bool>(true);
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = new Nullable<bool>(false);
        }
    }
}
