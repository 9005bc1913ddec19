using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// An observable collection that may be changed from worker threads: its change events are
    /// raised on the UI thread (see <see cref="UIAction"/>).
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            UIAction.DoInvoke(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            UIAction.DoInvoke(() => base.OnPropertyChanged(e));
        }
    }

    /// <summary>
    /// The item collection of scenes and templates; raises its events on the UI thread.
    /// </summary>
    public class ObservableCollectionEx<T> : AsyncObservableCollection<T>
    {
    }
}
