using System;
using Dalie64.Localization;
using System.Reflection;

namespace Dalie64.DcaApp
{
    public partial class About
    {
		public About()
        {
            InitializeComponent();
            Loaded += About_Loaded;
        }

        private void About_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Version.ToString() yields all four parts: major.minor.build.revision.
            textVersion.Text = "Version: " + assembly.GetName().Version.ToString();

            // Each lookup includes inherited attributes and uses only the first match. An
            // attribute the assembly lacks leaves its field as the markup set it.
            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                textCompany.Text = ((AssemblyCompanyAttribute)attributes[0]).Company;
            }

            attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                textName.Text = ((AssemblyProductAttribute)attributes[0]).Product;
            }

            attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            if (attributes != null && attributes.Length > 0)
			{
                Title = ((AssemblyTitleAttribute)attributes[0]).Title;
			}

			attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                textCopyright.Text = "Copyright: " + ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        private void ButtonOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
