/*
 * Presents the signals of the active device as a list of DeviceSignal rows sorted by name. When
 * the active device changes to a different MAC, rows are rebuilt from the device's
 * DeviceObjectSignal list, and RefreshDeviceSignals is registered as the device's status callback.
 * Later callbacks update matching rows by name or append new ones. Values written from status data
 * are guarded with StatusCommand so they are not sent back to the device. The bound Signals list
 * is a copy rebuilt after each change, so the view sees a new instance when "Signals" is raised.
 */
using System;

using System.Windows;
using System.Collections.Generic;


using System.ComponentModel;

using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Linq;

namespace TALTEVAN
{
    class DeviceSignalsAppletViewModel : DeviceAppletViewModel
    {
        protected const string SignalsAppletContentId = "DeviceSignalsApplet";

        static ImageSourceConverter ISC = new ImageSourceConverter();

        List<DeviceSignal> _allSignals = new List<DeviceSignal>();

        /// <summary>
        /// Copy handed to the view; it is reset to null whenever _allSignals changes, so the next
        /// read of Signals builds a fresh list.
        /// </summary>
        List<DeviceSignal> _readonlySignals = null;
        bool dbgMode;

        public DeviceSignalsAppletViewModel(bool _dbgMode)
            : base("DeviceSignalsAppletViewModel")
        {
            ContentId = SignalsAppletContentId;
            Title = "Signals";

            IconSource = ISC.ConvertFromInvariantString("pack://application:,,,/Resources/Images/document.png") as ImageSource;
            dbgMode = _dbgMode;
   
        }

        public List<DeviceSignal> Signals
        {
            get
            {
                if (_readonlySignals == null)
                {
                    _readonlySignals = new List<DeviceSignal>(_allSignals);
                }
                return _readonlySignals; }
            set { _allSignals = value; }
        }

        /// <summary>
        /// Status callback: receives the device's signal list and matches each entry to a row by
        /// Tag.Name using a linear search.
        /// </summary>
        protected void RefreshDeviceSignals(List<DeviceObjectSignal> signals)
        {

            for (int i = 0; i < signals.Count; i++)
            {
                int j = 0;
                bool found = false;
                while (j < _allSignals.Count && !found)
                {
                    if (_allSignals[j].Tag.Name == signals[i].Name)
                        found = true;
                    else
                        j++;
                }
                if (found) //update signals
                {
                    // StatusCommand makes the Value setter skip Tag.SetValue, so a reported value
                    // is not written back to the device; the new value is read from the row's own
                    // Tag.
                    _allSignals[j].StatusCommand = true;
                    _allSignals[j].Value = _allSignals[j].Tag.GetValue();
                    _allSignals[j].StatusCommand = false;
                    _readonlySignals = null;
                    OnPropertyChanged("Signals");
                }

                else //add new signals
                {
                    if (signals[i].IsEnumerated())
                    {
                        List<string> allowedValues = signals[i].GetLimits();
                        string _value = signals[i].GetValue();
                        // The current value is added to the choices when absent so the combo can
                        // select it; this adds to the same list GetLimits returned.
                        if (!allowedValues.Contains(_value))
                            allowedValues.Add(_value);

                        // In both initializers Tag is assigned after Value, so the Value setter
                        // sees a null Tag and nothing is sent to the device while the row is
                        // built.
                        _allSignals.Add(new DeviceEnumeratedSignal
                        {
                            NotReadOnly = !signals[i].ReadOnly,
                            Name = signals[i].Name,
                            Description = signals[i].Description,
                            ComboItems = allowedValues,
                            Value = _value,
                            Tag = signals[i]
                        });
                    }
                    else
                    {
                        _allSignals.Add(new DeviceSignal
                        {
                            NotReadOnly = !signals[i].ReadOnly,
                            Name = signals[i].Name,
                            Description = signals[i].Description,
                            Value = signals[i].GetValue(),
                            Tag = signals[i]
                        });
                        System.Threading.Thread.Sleep(100);
                    }
                    
                }
                // The list is re-sorted by Name after every incoming signal, so row positions
                // shift between iterations; the search above rescans from the start each time.
                _allSignals = _allSignals.OrderBy(x => x.Name).ToList();
            }
            _readonlySignals = null;
            OnPropertyChanged("Signals");
        }

        protected override void UpdateActiveDevice(Device d, bool forceUpdate = false)
        {
            // The unit left behind stops reporting here
            if (_device != null && (d == null || _device.MAC != d.MAC))
                _device.Tag.StatusNotifyCb = null;
            // Rows are rebuilt only when the device is new or its MAC differs; selecting the same
            // device again goes straight to the base.
            if (d != null)
            {
                if (_device==null || _device.MAC != d.MAC)
                {
                    // A manual device that is already connected is disconnected and connected
                    // again before its signals are read.
                    if (d.IsManual && d.Tag.IsConnected)
                    {
                        d.Tag.Disconnect();
                        d.Tag.Connect();
                    }
                    _allSignals.Clear();
                    

                    d.Tag.StatusNotifyCb = this.RefreshDeviceSignals;
                    List<DeviceObjectSignal> signals = d.Tag.Signals;
                    for (int i = 0; i < signals.Count; i++)
                    {
                        if (signals[i].IsEnumerated())
                        {
                            List<string> allowedValues = signals[i].GetLimits();
                            string _value = signals[i].GetValue();
                            if (!allowedValues.Contains(_value))
                                allowedValues.Add(_value);

                            // StatusCommand is set in the initializer and cleared after the row is
                            // added, so no value reaches the device while the row is initialised.
                            DeviceEnumeratedSignal desig = new DeviceEnumeratedSignal
                            {
                                StatusCommand = true,
                                NotReadOnly = !signals[i].ReadOnly,
                                Name = signals[i].Name,
                                Description = signals[i].Description,
                               ComboItems = allowedValues,
                                Value = _value,
                                Tag = signals[i]
                            };
                            
                            _allSignals.Add(desig);
                            desig.StatusCommand = false;

                        }
                        else
                        {
                            DeviceSignal newS = new DeviceSignal
                            {
                                StatusCommand = true,
                                NotReadOnly = !signals[i].ReadOnly,
                                Name = signals[i].Name,
                                Description = signals[i].Description,
                                Value = signals[i].GetValue(),
                                Tag = signals[i]
                            };
                            _allSignals.Add(newS);
                            newS.StatusCommand = false;
                        }
                    }
                    _readonlySignals = null;
                    _allSignals = _allSignals.OrderBy(x => x.Name).ToList();
                    // Calls the just-registered callback once, which runs RefreshDeviceSignals
                    // over every row and reloads their values from their Tags.
                    if (d.Tag.StatusNotifyCb != null)
                        d.Tag.StatusNotifyCb(d.Tag.Signals);
                    OnPropertyChanged("Signals");
                }
                base.UpdateActiveDevice(d);
            }
            else //clear signals
            {
                // Clearing the cached copy in place also empties the list the view already holds;
                // no "Signals" notification is raised here.
                _allSignals.Clear();
                if (_readonlySignals != null)
                    _readonlySignals.Clear();
                base.UpdateActiveDevice(d);
            }
        }

    }
}
