/*
 * Exposes a DeviceObjectModel as a bindable device entry. Almost every public property reads and
 * writes straight through to the model held in Tag, which is created on first access with this
 * Device passed to it. DeviceType, DeviceImage and InsertLog keep their state here. Changing
 * DeviceType clears the cached image and raises notifications, so a bound view rebuilds the image
 * from packaged resources. combineDiscovery merges a fresh discovery result into an existing entry
 * when the MACs match.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TALTEVAN
{
    public class Device : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Tag. It stays null until Tag is first read, so property access goes
        /// through a model that is created on demand.
        /// </summary>
        private DeviceObjectModel _Tag = null;
        /// <summary>
        /// Held on this object rather than in the model, and written only by the DeviceType setter.
        /// </summary>
        private DeviceObjectModel.DeviceTypes _deviceType;
        /// <summary>
        /// Kept here and also pushed into the model by the InsertLog setter. The copy constructor
        /// copies this field directly, without going through that setter.
        /// </summary>
        ICommand pInsertLog = null;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public Device()
        {
        }

        public Device(Device d)
        {
            // Shares the source's model object rather than copying it, so the assignments below
            // write into that same model, and later edits through either Device are seen by both.
            // If d had no model yet, reading d.Tag creates one built with d.
            Tag = d.Tag;
            Name = d.Name;
            MAC = d.MAC;
            IP = d.IP;
            RSSI = d.RSSI;
            FWVersion = d.FWVersion;
            Available = d.Available;
            LastDiscovery = d.LastDiscovery;
            // DeviceType is the one value actually held on this object, so this line really copies
            // it. It also clears the image cache.
            DeviceType = d.DeviceType;
            // Must come after DeviceType, because that setter clears the cached image; assigning
            // the image first would lose it.
            DeviceImage = d.DeviceImage;
            pInsertLog = d.pInsertLog;
        }

        /// <summary>
        /// Copies the discovery fields only when the MAC strings match exactly, using ordinal,
        /// case-sensitive comparison. Reference, Model, IsManual and the other fields are left
        /// unchanged. DeviceType is assigned last, so its notifications follow the other updates.
        /// </summary>
        public void combineDiscovery(Device discovered)
        {
            if (discovered.MAC == MAC)
            {
                IP = discovered.IP;
                LastDiscovery = discovered.LastDiscovery;
                Available = discovered.Available;
                FWVersion = discovered.FWVersion;
                Name = discovered.Name;
                RSSI = discovered.RSSI;
                DeviceType = discovered.DeviceType;
            }
        }

        public ICommand InsertLog
        {
            get { return pInsertLog; }
            // Also forwards the command into the model; reading Tag here creates the model if none
            // exists yet.
            set { pInsertLog = value; if (Tag != null) Tag.InsertLog = value; }
        }
        #region Public members

        /// <summary>
        /// Like the other pass-through properties below, this one raises no PropertyChanged from
        /// this class.
        /// </summary>
        public string Name
        {
            get { return Tag.Name; }
            set { Tag.Name = value; }
        }

        public string Reference
        {
            get { return Tag.Reference; }
            set { Tag.Reference = value; }
        }

        public string Model
        {
            get { return Tag.Model; }
            set { Tag.Model = value; }
        }

        public string Subfamily
        {
            get { return Tag.Subfamily; }
            set { Tag.Subfamily = value; }
        }

        public string MAC
        {
            get { return Tag.MAC; }
            set { Tag.MAC = value; }
        }

        public string IP
        {
            get { return Tag.IP; }
            set { Tag.IP = value; }
        }

        public bool IsManual
        {
            get { return Tag.IsManual; }
            set { Tag.IsManual = value; }
        }

        public bool NonReconnect
        {
            get { return Tag.NonReconnect; }
            set { Tag.NonReconnect = value; }
        }

        public string ShiftTemperature
        {
            get { return Tag.ShiftTemperature; }
            set { Tag.ShiftTemperature = value; }
        }

        public int RSSI
        {
            get { return Tag.RSSI; }
            set { Tag.RSSI = value; }
        }

        public string FWVersion
        {
            get { return Tag.FWVersion; }
            set { Tag.FWVersion = value; }
        }

        public string ConfigFWVersion
        {
            get { return Tag.ConfigFWVersion; }
            set { Tag.ConfigFWVersion = value; }
        }

        /// <summary>
        /// Maps to the model's WLANVersion; the property name differs between the two classes, and
        /// APPFWVersion likewise maps to AppVersion.
        /// </summary>
        public string WLANFWVersion
        {
            get { return Tag.WLANVersion; }
            set { Tag.WLANVersion = value; }
        }

        public string APPFWVersion
        {
            get { return Tag.AppVersion; }
            set { Tag.AppVersion = value; }
        }

        /// <summary>
        /// The getter creates the model lazily, so it never returns null; the private setter is
        /// used only by the copy constructor.
        /// </summary>
        public DeviceObjectModel Tag
        {
            get
            {
                if (_Tag == null)
                {
                    _Tag = new DeviceObjectModel(this);
                }
                return _Tag;
            }
            private set
            {
                _Tag = value;
            }
        }

        public bool Available
        {
            get { return Tag.Available; }
            set { Tag.Available = value; }
        }

        public DateTime LastDiscovery
        {
            get { return Tag.LastDiscovery; }
            set { Tag.LastDiscovery = value; }
        }
        public int Generation
        {
            get { return Tag.Generation; }
            set { Tag.Generation = value; }
        }

        public DeviceObjectModel.DeviceTypes DeviceType
        {
            get { return _deviceType; }
            set
            {
                // Clearing the cache makes the next DeviceImage read build a new bitmap for the
                // new type. Notifications go out for DeviceImage and RSSI, not for DeviceType
                // itself.
                _deviceType = value;
                _deviceImage = null;
                OnPropertyChanged("DeviceImage");
                OnPropertyChanged("RSSI"); 
            }
        }

        private ImageSource _deviceImage = null;
        public ImageSource DeviceImage
        {
            get
            {
                // Built on first read and then cached. For example, DT_AC_ loads AC_WIFI.png, and
                // any type not listed loads unknown.png.
                if (_deviceImage == null)
                {
                    BitmapImage bmp = new BitmapImage();
                    // WPF requires UriSource to be set between BeginInit and EndInit; EndInit
                    // starts loading from the pack URI.
                    bmp.BeginInit();
                    switch (DeviceType)
                    {
                        case DeviceObjectModel.DeviceTypes.DT_IR_WIFI:
                            {
                                bmp.UriSource = new Uri("pack://application:,,,/Resources/Images/IR-WIFI.png");
                                break;
                            }
                        case DeviceObjectModel.DeviceTypes.DT_AC_:
                            {
                                bmp.UriSource = new Uri("pack://application:,,,/Resources/Images/AC_WIFI.png");
                                break;
                            }
                        case DeviceObjectModel.DeviceTypes.DT_RC_:
                            {
                                bmp.UriSource = new Uri("pack://application:,,,/Resources/Images/RC_WIFI.png");
                                break;
                            }
                        default:
                            {
                                bmp.UriSource = new Uri("pack://application:,,,/Resources/Images/unknown.png");
                                break;
                            }

                    }
                    bmp.EndInit();
                    _deviceImage = bmp;
                }
                return _deviceImage;
            }
            set 
            {
                // Replaces the cached image without raising a notification; assigning null makes
                // the next read rebuild it from DeviceType.
                _deviceImage = value;
            }
        }

        #endregion
    }
}
