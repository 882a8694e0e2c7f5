/*
 * Implements INotifyPropertyChanged; RaisePropertyChanged invokes PropertyChanged for the given
 * name when any handler is attached.
 */
using System.ComponentModel;

namespace TALTEVAN
{
    class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Virtual, so derived view models can override it to add work around the notification.
        /// </summary>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion //INotifyPropertyChanged

    }
}
