/*
 * Keeps the observable list of discovered and manually added devices, ordered by IP text, and
 * exposes it read-only for binding. AddDeviceToList receives each discovery or manual entry and
 * inserts devices not yet listed. For a manual entry, it disconnects every listed device before
 * connecting the new one. Setting ActiveDevice forwards the choice to Workspace.This, and the
 * discover, clear and delete commands disconnect devices, change the list and refresh the
 * DevicesCount text.
 */
using System;

using System.Windows;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Input;
using System.Collections.ObjectModel;


using System.ComponentModel;



namespace TALTEVAN
{

    class DevicesViewModel : DeviceAppletViewModel, INotifyPropertyChanged
    {

        private ICommand pInsertLog;

        /// <summary>
        /// Hides the inherited event with new, so OnPropertyChanged here raises only handlers
        /// attached through this type.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public const string ToolContentId = "DevicesTool";
        
        public DevicesViewModel(ICommand insertLog, bool _dbgMode)
            : base("Devices")
        {
            ContentId = ToolContentId;
            BitmapImage bmi = new BitmapImage();
            bmi.BeginInit();
            bmi.UriSource = new Uri("pack://application:,,,/Resources/Images/property-blue.png");
            bmi.EndInit();
            IconSource = bmi;
            pInsertLog = insertLog;

            dbgMode = _dbgMode;
            discoverCount = new System.Collections.Generic.Dictionary<string, int>();
        }

        private bool _enableDiscoverDevices = false;
        /// <summary>
        /// A plain flag with no change notification.
        /// </summary>
        public bool EnableDiscover
        {
            get { return _enableDiscoverDevices; }
            set { _enableDiscoverDevices = value; }
        }

        private int _devicesCount = 0;
        private bool _isAddingDev = false;

        private Dictionary<string, int> discoverCount;
        public string DevicesCount
        {
            get { return "Devices: " + _devicesCount.ToString(); }
        }

        /// <summary>
        /// True except while AddDeviceToList is running; the setter stores the negation into
        /// _isAddingDev.
        /// </summary>
        public bool CanAddDevice
        {
            get
            {
                return !_isAddingDev;
            }
            set { _isAddingDev = !value; }
        }

        ObservableCollection<Device> _devices = new ObservableCollection<Device>();

        private bool dbgMode;

        /// <summary>
        /// Created once as a wrapper over _devices, so later inserts and removals still reach bound
        /// views.
        /// </summary>
        ReadOnlyObservableCollection<Device> _readonlyDevices = null;
        public ReadOnlyObservableCollection<Device> Devices
        {
            get
            {
                if (_readonlyDevices == null)
                {
                    _readonlyDevices = new ReadOnlyObservableCollection<Device>(_devices);
                }
                return _readonlyDevices;
            }
        }

        /// <summary>
        /// Runs with _isAddingDev set, so CanAddDevice reads false until the method returns.
        /// </summary>
        public void AddDeviceToList(Device d)
        {
            _isAddingDev = true;
            int i = 0;
            bool found = false;

            int countD = 0;

            // The dictionary is emptied on every call, so the lookup below never finds an entry;
            // countD ends as 1 for an available device and 0 otherwise.
            discoverCount.Clear();

            if (!discoverCount.TryGetValue(d.MAC, out countD))
            {
                if(d.Available)
                    discoverCount.Add(d.MAC, ++countD);
                else
                    discoverCount.Add(d.MAC, countD );
                    
            }
            else
            {
                if (d.Available)
                    discoverCount[d.MAC] = ++countD;
                else
                {
                    countD = 0;
                    discoverCount[d.MAC] = countD;
                }
               
            }

            // Devices are matched by IP, not by MAC.
            while (i < _devices.Count && !found)
            {
                if (_devices[i].IP == d.IP)
                    found = true;
                else
                    i++;
            }
            if (!found)
            {

                // A network discovery is listed once countD reaches 1, which depends on Available;
                // a manual entry is listed even with Available false.
                if (countD >= 1 || d.IsManual) //wait for multiple discover or add if it's the manual added
                {
                    d.InsertLog = pInsertLog;
                    InsertDeviceByIP(d);
                }

                // Every connected device in the list is disconnected first, then the manual device
                // is connected; the manual device is already in the list at this point.
                if (d.IsManual)
                {
                    foreach(var dev in _devices)
                    {
                        if (dev.Tag.IsConnected)
                            dev.Tag.Disconnect();

                    }
                    d.Tag.Connect();
                }

            }                
            else
            {
                // For a known IP, the listed entry is copied, the new discovery data is merged
                // into the copy, and its device type is derived again through UpdateDeviceImage.
                Device newd = new Device(_devices[i]);
                newd.combineDiscovery(d);
                d = newd;


                d = UpdateDeviceImage(d);
                d.Tag.NeedRefresh = true;

                

            }

            _isAddingDev = false;
            _devicesCount = _devices.Count;
            OnPropertyChanged("DevicesCount");
        }


        private void InsertDeviceByIP(Device d)
        {

            bool found = false;

            for (int i = 0; i < _devices.Count; i++)
            {
                if (String.Compare(_devices[i].IP,d.IP)>0)
                {
                    _devices.Insert(i, d);
                    found = true;
                    break;

                }
  
            }
            if (!found)
                _devices.Add(d);

        }

        public Device UpdateDeviceImage(Device d)
        {
            // With no family id, the type is taken from Reference substrings checked in order:
            // "IS-IR" first, then "AC", then "RC". A reference containing both "AC" and "RC" is
            // treated as AC.
            if (d.Tag.IdFamily == 0)
            {
                if (d.Reference.Contains("IS-IR"))
                    d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_IR_WIFI;
                else if (d.Reference.Contains("AC"))
                    d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_AC_;
                else if (d.Reference.Contains("RC"))
                    d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_RC_;
                else
                    d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_UNKNOWN;
            }
            else
            {
                // Family ids not listed in a case map to DT_UNKNOWN.
                switch (d.Tag.IdFamily)
                {
                    case 0x2000:
                        d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_IR_WIFI;
                        break;
                    case 0x0500:
                    case 0x0701:
                    case 0x0C00:
                    case 0x2F00:
                        d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_AC_;
                        break;
                    case 0x801:
                    case 0x0D00:
                    case 0x0F00:
                    case 0x1000:
                    case 0x1500:
                    case 0x1F00:
                        d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_RC_;
                        break;
                    default:
                        d.Tag.DeviceType = DeviceObjectModel.DeviceTypes.DT_UNKNOWN;
                        break;

                }
            }
            // Changes the Tag and the device in place; the returned reference is the same d.
            d.Tag.RSSI = d.RSSI;
            d.Tag.NeedRefresh = true;
            d.DeviceType = d.Tag.DeviceType;

            return d;
        }

        Device _activeDevice = null;

        public void Remove(Device d)
        {
            _devices.Remove(d);
        }


        public Device ActiveDevice
        {
            get { return _activeDevice; }
            set
            {
              
                // The notification and the workspace update run on every assignment, even of the
                // same device, and always pass forceUpdate true.
                _activeDevice = value;
                OnPropertyChanged("ActiveDevice");
                Workspace.This.UpdateActiveDevice(_activeDevice, true);

            }
        }

        RelayCommand _discoverDevices = null;

        private void OnDiscoverDevices(object parameter)
        {
            // Connections are closed before the list is cleared; then the workspace's own discover
            // command starts a new scan with a null parameter.
            foreach (var dev in _devices)
            {
                if (dev.Tag.IsConnected)
                    dev.Tag.Disconnect();

            }
            _devices.Clear();
            _devicesCount = _devices.Count;
            OnPropertyChanged("DevicesCount");

            Workspace.This.DiscoverDevices.Execute(null);
        }

        public ICommand DiscoverDevices
        {
            get
            {
                // Commands are created on first read and reused afterwards.
                if (_discoverDevices == null)
                    _discoverDevices = new RelayCommand(p => this.OnDiscoverDevices(p));

                return _discoverDevices;
            }
        }

        RelayCommand _clearDevices = null;

        private void OnClearDevices(object parameter)
        {
            foreach(var dev in _devices)
            {
                if(dev.Tag.IsConnected)
                    dev.Tag.Disconnect();

            }
            _devices.Clear();
            _devicesCount = _devices.Count;
            OnPropertyChanged("DevicesCount");
        }

        public ICommand ClearDevices
        {
            get
            {
                if (_clearDevices == null)
                    _clearDevices = new RelayCommand(p => this.OnClearDevices(p));

                return _clearDevices;
            }
        }

        RelayCommand _deleteDevice = null;

        private void OnDeleteDevice(object parameter)
        {
            // A parameter that is not a Device throws InvalidCastException; null passes the cast
            // and then fails at d.Tag.
            Device d = (Device)parameter;
            d.Tag.Disconnect();
            _devices.Remove(d);
            _devicesCount = _devices.Count;
            OnPropertyChanged("DevicesCount");

            // Runs after the local list and count are updated, and receives null rather than the
            // device.
            Workspace.This.DeleteDevice.Execute(null);

        }

        public ICommand DeleteDevice
        {
            get
            {
                if (_deleteDevice == null)
                    _deleteDevice = new RelayCommand(p => this.OnDeleteDevice(p));

                return _deleteDevice;
            }
        }
    }
}
