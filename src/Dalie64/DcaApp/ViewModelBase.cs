using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Base of all bindable model and view model classes: property change notification and
    /// disposal.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given property, by default the calling one.
        /// </summary>
        /// <param name="thePropertyName">Name of the changed property.</param>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(thePropertyName));
        }

        /// <summary>
        /// Releases the listeners of this object.
        /// </summary>
        public virtual void Dispose()
        {
            PropertyChanged = null;
        }
    }
}
