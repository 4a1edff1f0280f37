// Stand-in for Microsoft Research's DynamicDataDisplay (D3) ObservableDataSource<T>, written from its callers: an
// observable collection whose changes are announced by DataChanged, held back while updates are suspended.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// Data for a chart; charts redraw on DataChanged.
    /// </summary>
    public class ObservableDataSource<T>
    {
        private bool _suspended;
        private bool _changedWhileSuspended;

        public ObservableDataSource()
        {
            this.Collection = new ObservableCollection<T>();
            this.Collection.CollectionChanged += this.Collection_CollectionChanged;
        }

        public ObservableCollection<T> Collection { get; private set; }

        /// <summary>
        /// Raised when the collection changes, or once on ResumeUpdate for all changes made while suspended.
        /// </summary>
        public event EventHandler DataChanged;

        /// <summary>
        /// Holds back DataChanged until ResumeUpdate.
        /// </summary>
        public void SuspendUpdate()
        {
            this._suspended = true;
        }

        public void ResumeUpdate()
        {
            this._suspended = false;
            if (this._changedWhileSuspended)
            {
                this._changedWhileSuspended = false;
                this.DataChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this._suspended)
                this._changedWhileSuspended = true;
            else
                this.DataChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
