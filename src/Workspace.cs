/*
 * Acts as the application-wide view model, reached through the static This instance, which is
 * created once when the type is first used. Its constructor prepares local firmware and catalogue
 * stores under the roaming application data folder, optionally refreshes them online, then hooks
 * device discovery and starts a three-second timer. Each tick starts or stops a short discovery
 * run and, on the UI dispatcher, recomputes each listed device's availability from its last
 * discovery time. The tool panes are created lazily and share the debug flag fixed at
 * construction. The commands forward to discovery, the device list, the catalogue restore helpers
 * and the active device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;

namespace TALTEVAN
{
    internal class Workspace : ViewModelBase
    {
        protected Workspace()
        {
            // Holding Ctrl and Shift together switches on debug mode and skips the online
            // downloads. Both keys must be down at the moment the singleton is built.
            ModifierKeys keys = ModifierKeys.Control | ModifierKeys.Shift;
            bool DoDownloads = true;

            if ((Keyboard.Modifiers & keys) == keys)
            {
                DoDownloads = false;
                dbgMode = true;
            }
            else
                dbgMode = false;

            string[] args = Environment.GetCommandLineArgs();

            // Only the first argument after the program path is checked, and it must equal
            // debug=true exactly. It has the same effect as the key combination.
            if ((args.Length > 1) && (args[1] == "debug=true"))
            {
                dbgMode = true;
                DoDownloads = false;
            }

            string error = "";
            // Roaming application data plus WMP gives a folder path ending in a backslash, which
            // every catalogue helper below receives.
            string AppFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\WMP\\";

            // The results of both moves are ignored, and loading goes ahead either way.
            if (!APIInteraction.CatalogueOperations.MoveGSFirmwares(AppFolder)) { };
            if (!APIInteraction.CatalogueOperations.MoveCatalogues(AppFolder)) { };

            // The firmware download comes before loading, so a freshly downloaded set is the one
            // that gets loaded.
            if (DoDownloads)
                APIInteraction.UpdateCatalogue.DoUpdateGSFirmwares(null, AppFolder);

            // A failed load only shows a warning, and startup continues.
            if (!APIInteraction.CatalogueOperations.LoadGSFirmwares(null, AppFolder, out error))
            {
                MessageBox.Show("Could not download firmwares. It is recommended to connect Internet");
            }

            // Catalogues are first loaded from disk and reloaded only if the online update reports
            // success. A failed update leaves the local copy in use.
            APIInteraction.CatalogueOperations.LoadCatalogues(null, AppFolder, out error);

            if (DoDownloads)
            {
                if (APIInteraction.UpdateCatalogue.DoUpdateCatalogue(null))
                {
                    APIInteraction.CatalogueOperations.LoadCatalogues(null, AppFolder, out error);
                }
                else
                {
                    MessageBox.Show("Could not download catalogues. It is recommended to connect Internet");
                }
            }

            // DiscoveredDevice adds devices through the dispatcher, so this event can be raised
            // from any thread.
            iDiscovery.Discovered += new DiscoveredDeviceHandler(DiscoveredDevice);

            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new System.EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(Object sender, EventArgs e)
        {
            // The else branch runs when discovery is disabled or a run is already in progress.
            // While discovery is enabled, consecutive ticks therefore alternate between starting
            // an idle scanner and stopping a running one. While it is disabled, stop is sent on
            // every tick.
            if (EnableDiscover && !iDiscovery.isRunning)
                DiscoverDevices.Execute(null);
            else
                StopDiscoverDevices.Execute(null);

            // Availability is recomputed on every tick, whether discovery is enabled or not.
            RefreshDeviceAvailability();
        }

        /// <summary>
        /// Makes d the device shown by the signals, advanced and security panels. With needsConnect,
        /// the previously active device is disconnected and d is connected if it is not already. A
        /// null d clears the panels without touching any connection.
        /// </summary>
        public void UpdateActiveDevice(Device d, bool needsConnect = true)
        {
            if (d != null)
            {
                if (needsConnect)
                {
                    // The previous device is read from the signals pane.
                    if (DeviceSignals.ActiveDevice != null)
                        DeviceSignals.ActiveDevice.Tag.Disconnect();
                }

                if (needsConnect && !d.Tag.IsConnected)
                    d.Tag.Connect();

                // Whenever d is not null, the calling thread is blocked for half a second before
                // the panes switch, even when needsConnect is false.
                System.Threading.Thread.Sleep(500);
            }
            // The panels are assigned even when d is null.
            DeviceSignals.ActiveDevice = d;
            DeviceAdvanced.ActiveDevice = d;
            DeviceSecurity.ActiveDevice = d;
        }

        private void DiscoveredDevice(object sender, DiscoveredDeviceEventArgs e)
        {
            // Thread.Sleep takes milliseconds, so this polls every 10 ms until the list accepts
            // devices. Meanwhile the thread that raised the discovery event stays blocked.
            while (!Devices.CanAddDevice)
            {
                System.Threading.Thread.Sleep(DISCONNECT_TIMEOUT);
            }

            // Adding to list must run in UI application thread
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Devices.AddDeviceToList(e.Device);
            }));
        }

        private void RefreshDeviceAvailability()
        {
            // Refreshing available devices must run in UI application thread
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The live list is copied to an array so the loop does not enumerate a collection
                // that the AddDeviceToList calls inside it may change.
                ReadOnlyObservableCollection<Device> roocDevices = Devices.Devices;
                Device[] devices = roocDevices.ToArray<Device>();

                // One timestamp is taken for the whole pass, so every device is judged against the
                // same moment.
                DateTime time_now = DateTime.UtcNow;

                for (int i = 0; i < devices.Length; ++i)
                {
                    Device currDevice = devices[i];

                    // Update Device image if needed
                    if (currDevice.Tag.NeedRefresh)
                    {
                        Devices.AddDeviceToList(currDevice);
                        devices[i] = Devices.UpdateDeviceImage(devices[i]);
                        currDevice.Tag.NeedRefresh = false;
                    }

                    DateTime lastDiscovery = currDevice.LastDiscovery;
                    if (lastDiscovery != null)
                    {
                        // For example, a device seen 4 s ago gives 4 < 10, so an unavailable
                        // device is resubmitted as available. A device seen 12 s ago falls to the
                        // else branch.
                        if ((time_now - currDevice.LastDiscovery).TotalSeconds < DISCONNECT_TIMEOUT)
                        {
                            if (!currDevice.Available)
                            {
                                // Time since last discovery is less than default timeout
                                // Device was previously unavailable
                                // Updating device availability and image

                                Device d = new Device(currDevice);
                                d.Available = true;
                                Devices.AddDeviceToList(d);
                            }
                        }
                        else
                        {
                            // Devices are marked unavailable only while discovery is enabled. With
                            // discovery off, a stale device keeps its last state.
                            if (EnableDiscover)
                            {
                                if (currDevice.Available)
                                {
                                    // Time since last discovery is greater than default timeout
                                    // Device was previously available
                                    // Updating device availability and image

                                    Device d = new Device(currDevice);
                                    d.Available = false;
                                    Devices.AddDeviceToList(d);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (currDevice.Available)
                        {
                            // Device has no last discovery yet
                            // That should not happen as long as device has been discovered

                            Device d = new Device(currDevice);
                            d.Available = false;
                            Devices.AddDeviceToList(d);
                        }
                    }

                    // Update connection state

                    Device d2 = new Device(currDevice);
                    Devices.AddDeviceToList(d2);
                }
            }));
        }

        /// <summary>
        /// Follows the same availability rules as RefreshDeviceAvailability, with three
        /// differences. Recently seen devices are resubmitted as available every time, and stale
        /// ones are marked unavailable regardless of EnableDiscover. No image or connection refresh
        /// is done.
        /// </summary>
        private void RefreshDevicesWithoutDiscover()
        {
            // Refreshing available devices must run in UI application thread
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ReadOnlyObservableCollection<Device> roocDevices = Devices.Devices;
                Device[] devices = roocDevices.ToArray<Device>();

                DateTime time_now = DateTime.UtcNow;

                for (int i = 0; i < devices.Length; ++i)
                {
                    Device currDevice = devices[i];

                    DateTime lastDiscovery = currDevice.LastDiscovery;
                    if (lastDiscovery != null)
                    {
                        if ((time_now - currDevice.LastDiscovery).TotalSeconds < DISCONNECT_TIMEOUT)
                        {
                            // Time since last discovery is less than default timeout
                            // Updating device availability and image

                            Device d = new Device(currDevice);
                            d.Available = true;
                            Devices.AddDeviceToList(d);
                        }
                        else
                        {
                            if (currDevice.Available)
                            {
                                // Time since last discovery is greater than default timeout
                                // Device was previously available
                                // Updating device availability and image

                                Device d = new Device(currDevice);
                                d.Available = false;
                                Devices.AddDeviceToList(d);
                            }
                        }
                    }
                    else
                    {
                        if (currDevice.Available)
                        {
                            // Device has no last discovery yet
                            // That should not happen as long as device has been discovered

                            Device d = new Device(currDevice);
                            d.Available = false;
                            Devices.AddDeviceToList(d);
                        }
                    }
                }
            }));
        }

        public ReadOnlyObservableCollection<DeviceAppletViewModel> Applets
        {
            get
            {
                if (_readonlyApplets == null)
                {
                    // The wrapper is created once over _applets and reflects later changes to it,
                    // but callers cannot modify it.
                    _readonlyApplets = new ReadOnlyObservableCollection<DeviceAppletViewModel>(_applets);
                }
                return _readonlyApplets;
            }
        }

        /// <summary>
        /// The tool panes come in a fixed order: devices, logs, signals, advanced, security.
        /// </summary>
        public IEnumerable<ToolViewModel> Tools
        {
            get
            {
                // The first read of Tools forces creation of all five panes, each taking the
                // dbgMode the constructor settled.
                if (_tools == null)
                    _tools = new ToolViewModel[] { Devices, ASCIILogs, DeviceSignals, DeviceAdvanced, DeviceSecurity };
                return _tools;
            }
        }

        public DeviceSignalsAppletViewModel DeviceSignals
        {
            get
            {
               if (_signals == null)
                    _signals = new DeviceSignalsAppletViewModel(dbgMode);
                return _signals;
            }
        }

        public DeviceConfigAppletViewModel DeviceAdvanced
        {
            get
            {
                if (_advanced == null)
                    _advanced = new DeviceConfigAppletViewModel(dbgMode);
                return _advanced;
            }
        }

        public DeviceSecurityAppletViewModel DeviceSecurity
        {
            get
            {
                if (_security == null)
                    _security = new DeviceSecurityAppletViewModel(dbgMode);
                return _security;
            }
        }

        public ASCIILogsViewModel ASCIILogs
        {
            get 
            {
                if (_asciiLogs == null)
                    _asciiLogs = new ASCIILogsViewModel(dbgMode);
                return _asciiLogs; 
            }
        }

        public DevicesViewModel Devices
        {
           get
            {
                if (_devices == null)
                    _devices = new DevicesViewModel(InsertLog, dbgMode);
                return _devices;
            }
        }

        public bool EnableDiscover
        {
            // Whether discovery is on is owned by the device list. The timer tick reads it here
            // every three seconds.
            get { return Devices.EnableDiscover; }
        }

        private void OnExitApplication(object parameter)
        {
            // Every listed device is disconnected before the application shuts down with exit code
            // 0.
            foreach(Device d in _devices.Devices)
                d.Tag.Disconnect();
            Application.Current.Shutdown(0);
        }

        public ICommand ExitApplication
        {
            get
            {
                if (_exitApplication == null)
                    _exitApplication = new RelayCommand((p) => OnExitApplication(p));

                return _exitApplication;
            }
        }

        private void OnShowAbout(object parameter)
        {
            Gat.Controls.About aboutBox = new Gat.Controls.About();
            aboutBox.IsSemanticVersioning = true;
            aboutBox.AdditionalNotes = "Copyright  © 2023 Contoso Automation Ltd.\r\n" +
                "WMP Config Tool © is a trademark registered from Contoso Automation Ltd. \r\n" +
                "www.contoso.example";
            aboutBox.Copyright = "Copyright © 2023 Contoso Automation Ltd.";

            System.Windows.Media.Imaging.BitmapImage bi3 = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/jalvirix.png"));
            aboutBox.PublisherLogo = bi3; 
            aboutBox.Show();
        }

        public ICommand ShowAbout
        {
            get
            {
                if (_showAbout == null)
                    _showAbout = new RelayCommand((p) => OnShowAbout(p));

                return _showAbout;
            }
        }

        private void OnAddManually(object parameter)
        {
            iDiscovery.AddDeviceManually();
        }

        private void OnLoadPulse(object parameter)
        {
            iDiscovery.LoadSavedPulse();
        }

        private void OnClearDevices(object parameter)
        {
            Devices.ClearDevices.Execute(null);
        }

        /// <summary>
        /// Asks for a catalogue image and restores the store from it; cancelling does nothing.
        /// </summary>
        private void OnRestoreCatalogueFromFile(object parameter)
        {
            Microsoft.Win32.OpenFileDialog openFile = new Microsoft.Win32.OpenFileDialog();
            if (openFile.ShowDialog() == true)
                APIInteraction.RestoreCatalogue.DoRestoreCatalogueFromFile(Application.Current.MainWindow, openFile.FileName);
        }

        private void OnRestoreCatalogueDefault(object parameter)
        {
            APIInteraction.RestoreCatalogue.DoRestoreCatalogueDefault(Application.Current.MainWindow);
        }

        public ICommand AddManually
        {
            get
            {
                if (_addManually == null)
                    _addManually = new RelayCommand((p) => OnAddManually(p));

                return _addManually;
            }
        }
        public ICommand LoadPulse
        {
            get
            {
                if (_loadPulse == null)
                    _loadPulse = new RelayCommand((p) => OnLoadPulse(p));

                return _loadPulse;
            }
        }
        public ICommand ClearDevices
        {
            get
            {
                if (_clearDevices == null)
                    _clearDevices = new RelayCommand((p) => OnClearDevices(p));

                return _clearDevices;
            }
        }
        public ICommand RestoreCatalogueFromFile
        {
            get
            {
                if (_restoreCatalogueFromFile == null)
                    _restoreCatalogueFromFile = new RelayCommand((p) => OnRestoreCatalogueFromFile(p));

                return _restoreCatalogueFromFile;
            }
        }
        public ICommand RestoreCatalogueDefault
        {
            get
            {
                if (_restoreCatalogueDefault == null)
                    _restoreCatalogueDefault = new RelayCommand((p) => OnRestoreCatalogueDefault(p));

                return _restoreCatalogueDefault;
            }
        }

        private void OnDiscoverDevices(object parameter)
        {
            // Each run lasts one second (0 days, 0 h, 0 min, 1 s, 0 ms). The timer tick decides
            // when the next one starts.
            iDiscovery.startDiscovery(new TimeSpan(0, 0, 0, 1, 0));
        }

        public ICommand DiscoverDevices
        {
            get
            {
                if (_discoverDevices == null)
                    _discoverDevices = new RelayCommand((p) => OnDiscoverDevices(p));

                return _discoverDevices;
            }
        }

        public ICommand SendCommand
        {
            get
            {
                if (_sendCommand == null)
                    _sendCommand = new RelayCommand((p) => OnSendCommand(p));

                return _sendCommand;
            }
        }

        private void OnSendCommand(object p)
        {
            // The text goes to the device list's active device. With no active device, nothing is
            // sent and no message appears.
            if (Devices.ActiveDevice != null)
            {
                // p.ToString() is called on the parameter, so a null parameter throws here.
                if (!Devices.ActiveDevice.Tag.SendCommand(p.ToString()))
                    System.Windows.MessageBox.Show("Unable to send string. Ensure Device is connected");
            }
        }

        private void OnStopDiscoverDevices(object parameter)
        {
            iDiscovery.stopDiscovery();
        }

        public ICommand StopDiscoverDevices
        {
            get
            {
                if (_stopDiscoverDevices == null)
                    _stopDiscoverDevices = new RelayCommand((p) => OnStopDiscoverDevices(p));

                return _stopDiscoverDevices;
            }
        }

        private void OnInsertLog(object parameter)
        {
            // Goes through the Log setter, so the ping/pong filter and the dispatcher hand-off
            // both apply.
            ASCIILogs.Log = parameter.ToString();
        }

        public ICommand InsertLog
        {
            get
            {
                if (_insertLog == null)
                    _insertLog = new RelayCommand((p) => OnInsertLog(p));

                return _insertLog;
            }
        }

        private void OnDeleteDevice(object parameter)
        {
        }

        public ICommand DeleteDevice
        {
            get
            {
                if (_deleteDevice == null)
                    _deleteDevice = new RelayCommand((p) => OnDeleteDevice(p));

                return _deleteDevice;
            }
        }

        /// <summary>
        /// Built by the static initializer on first use of Workspace, so the constructor's key and
        /// argument checks run at that moment, on that thread.
        /// </summary>
        static Workspace _this = new Workspace();

        SYVAVIODiscovery iDiscovery = new SYVAVIODiscovery();
        /// <summary>
        /// Number of seconds without a discovery after which a device counts as unavailable.
        /// </summary>
        const int DISCONNECT_TIMEOUT = 10;

        System.Threading.Thread tcpConnectionThread;
       
        DispatcherTimer dispatcherTimer = null;

        bool _firstDiscovery = true;
        /// <summary>
        /// This field initializer runs before the constructor body, which then overwrites it from
        /// the keys and arguments.
        /// </summary>
        bool dbgMode = false;

        // Private data

        ObservableCollection<DeviceAppletViewModel> _applets =
            new ObservableCollection<DeviceAppletViewModel>();

        ReadOnlyObservableCollection<DeviceAppletViewModel> _readonlyApplets = null;

        ToolViewModel[] _tools = null;
        DeviceSignalsAppletViewModel _signals = null;
        DeviceConfigAppletViewModel _advanced = null;
        DeviceSecurityAppletViewModel _security = null;
        ASCIILogsViewModel _asciiLogs = null;
        DevicesViewModel _devices = null;

        /// <summary>
        /// The single shared instance. Panes such as the log view reach the workspace through it.
        /// </summary>
        public static Workspace This
        {
            get { return _this; }
        }

        //  Commands

        RelayCommand _exitApplication = null;
        RelayCommand _showAbout = null;
        RelayCommand _addManually = null;
        RelayCommand _loadPulse = null;
        RelayCommand _clearDevices = null;
        RelayCommand _restoreCatalogueFromFile = null;
        RelayCommand _restoreCatalogueDefault = null;
        RelayCommand _discoverDevices = null;
        RelayCommand _sendCommand = null;
        RelayCommand _stopDiscoverDevices = null;
        RelayCommand _insertLog = null;
        RelayCommand _deleteDevice = null;
    }
}
