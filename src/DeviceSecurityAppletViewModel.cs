/*
 * Drives the Security panel for the selected device and exposes a PIN entry and a security level
 * as a read-only list of parameters. The list is rebuilt when the active device changes identity.
 * Submitting the PIN parses it as an unsigned number and asks the active device's Tag to log in,
 * and any failure is reported in a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TALTEVAN
{
    class DeviceSecurityAppletViewModel:DeviceAppletViewModel
    {
        protected const string SecurityAppletContentId = "DeviceSecurityApplet";
        private static System.Windows.Media.ImageSourceConverter ISC = new ImageSourceConverter();

        private bool dbgMode=false;

        public DeviceSecurityAppletViewModel(bool _dbgMode) : base("DeviceSecurityAppletViewModel")
        {
            ContentId = SecurityAppletContentId; Title = "Security";
            IconSource = ISC.ConvertFromInvariantString("pack://application:,,,/Resources/Images/document.png") as ImageSource;
            dbgMode = _dbgMode;
        }

        private ObservableCollection <DeviceConfigParameter> _secParams= new ObservableCollection<DeviceConfigParameter>();
        private ReadOnlyObservableCollection<DeviceConfigParameter> _readonlySecParams = null;
        /// <summary>
        /// The wrapper is created once over the same backing collection, so bindings see the
        /// rebuilds done in UpdateActiveDevice without the instance being replaced.
        /// </summary>
        public ReadOnlyObservableCollection<DeviceConfigParameter>  SecParams
        { 
            get {
                if (_readonlySecParams == null)
                {
                    _readonlySecParams = new ReadOnlyObservableCollection<DeviceConfigParameter>(_secParams);
                }
                return _readonlySecParams; 
            }
        }


        /// <summary>
        /// A null parameter fails at ToString and reaches the general handler, as do errors thrown
        /// by Login, which are shown with their message.
        /// </summary>
        private void OnAcceptPassword(object parameter)
        {
            try
            {
                // Empty, non-digit or negative text, or a number above 4294967295, fails here.
                uint pass = uint.Parse(parameter.ToString());
                ActiveDevice.Tag.Login(pass);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                MessageBox.Show("Please, insert a numeric password");
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to log in: " + e.Message);
            }
        }

        protected override void UpdateActiveDevice(Device d, bool forceUpdate = false)
        {
            if (d != null)
            {
                //            device LastSeen is periodically updated. Don't check it
                if (_device == null || _device.MAC != d.MAC)
                {
                    // Clearing before adding leaves exactly the two parameters below, while
                    // updates for the same device keep the PIN already entered and the current
                    // selection.
                    _secParams.Clear();
                    _secParams.Add(new DeviceConfigPasswordParameter() { Name = "PIN", Value = "", ReadOnly = false, AcceptPasswordCommand = new RelayCommand(p => OnAcceptPassword(p)) });
                    List<string> items = new List<string>();
                    items.Add("None");
                    items.Add("Config Only");
                    items.Add("All");
                    // ComboItems is assigned before Value, so "None" is found at index 0; with no
                    // Tag attached, neither assignment pushes a value anywhere.
                    _secParams.Add(new DeviceConfigEnumeratedParameter() { Name = "Security Level", ComboItems = new ObservableCollection<string>(items), Value="None" , ReadOnly = true});
                }
            }            
        // The base update runs even when d is null, and always receives false whatever forceUpdate
        // was passed.
        base.UpdateActiveDevice(d, false);
        }
    }
}
