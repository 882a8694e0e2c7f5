/*
 * Serves as the base for device panels that track one active device, all sharing the same icon and
 * content id. Setting ActiveDevice goes through the virtual UpdateActiveDevice. That method stores
 * the device and raises a change only when the MAC differs from the stored device's, or when a
 * stored device is replaced by null.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace TALTEVAN
{
    internal class DeviceAppletViewModel : ToolViewModel, INotifyPropertyChanged
    {
        protected const string AppletContentId = "DeviceApplet";
        /// <summary>
        /// A single static converter is shared by every instance to turn the pack URI into the
        /// panel icon.
        /// </summary>
        private static ImageSourceConverter ISC = new ImageSourceConverter();

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public DeviceAppletViewModel() : base("DeviceAppletViewModel")
        {
            IconSource = ISC.ConvertFromInvariantString("pack://application:,,,/Resources/Images/document.png") as ImageSource;
            ContentId = DeviceAppletViewModel.AppletContentId;
        }

        /// <summary>
        /// Lets subclasses supply their own title while keeping the same icon and content id as the
        /// parameterless constructor.
        /// </summary>
        protected DeviceAppletViewModel(string title) : base(title)
        {
            IconSource = ISC.ConvertFromInvariantString("pack://application:,,,/Resources/Images/document.png") as ImageSource;
            ContentId = DeviceAppletViewModel.AppletContentId;
        }

        #region Protected methods

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                // After notifying, the stored device is passed back to UpdateActiveDevice. In this
                // class it matches by MAC, or both sides are null, so no second notification
                // follows, although an override may act on it. This step is reached only when a
                // handler is attached.
                UpdateActiveDevice(ActiveDevice);
            }
        }

        #endregion // Protected Methods

        public Device ActiveDevice
        {
            get { return _device; }
            set{ UpdateActiveDevice(value);  }
        }

        protected virtual void UpdateActiveDevice(Device d, bool forceUpdate = false)
        {
            if (d != null)
            {
                // Devices are compared by MAC. A different object with the same MAC leaves the old
                // one stored and raises nothing.
                if ((_device == null) || (_device.MAC != d.MAC))
                {
                    _device = d;
                    OnPropertyChanged("ActiveDevice");
                }
            }
            else
            {
                if (_device != null)
                {
                    _device = null;
                    OnPropertyChanged("ActiveDevice");
                }
            }
        }

        RelayCommand _closeCommand = null;

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new RelayCommand(
                        (p) => OnClose(),
                        (p) => CanClose());
                }

                return _closeCommand;
            }
        }

        bool CanClose()
        {
            return false;
        }

        void OnClose()
        {
        }

        protected Device _device = null;
    }
}
