namespace Dalie64.DcaApp
{
    /// <summary>
    /// A view model with a display name, shown as the title of its view.
    /// </summary>
    public class CommonViewModel : ViewModelBase
    {
        private string mDisplayName;

        /// <summary>
        /// Name of the view model shown to the user.
        /// </summary>
        public string DisplayName
        {
            get { return mDisplayName; }
            protected set
            {
                if (value != mDisplayName)
                {
                    mDisplayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }
    }
}
