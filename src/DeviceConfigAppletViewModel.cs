/*
 * A WPF view model for a device "Configuration" panel. It fills a list of named parameter rows
 * from the selected device's properties whenever the active device changes or the device asks for
 * a refresh. It compares each firmware component with the versions known to the program's global
 * firmware lists and catalogue, and offers an update when a component is older. Firmware and
 * remote-code transfers go through lazily created relay commands. Those commands act on the active
 * device's tag, and each is disabled while a binary transfer is running. A callback registered on
 * the device pushes later value changes into the rows and flags the device for a rebuild on the
 * next update.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Input;
using System.Diagnostics;
using System.Collections.ObjectModel;
using TALTEVAN.APIInteraction;
using System.Windows;

namespace TALTEVAN
{
    class DeviceConfigAppletViewModel : DeviceAppletViewModel
    {
        #region Constants
        protected const string AdvancedAppletContentId = "DeviceConfigApplet";
        #endregion

        #region Fields
        /// <summary>
        /// Chosen at construction. When true, firmware version rows carry an "Update..." button
        /// wired to the matching command; when false, they are plain read-only text unless an
        /// update is pending.
        /// </summary>
        private bool dbgMode;
        /// <summary>
        /// Rows shown by the view. UpdateActiveDevice rebuilds it and InfoNotifyCb rewrites its
        /// values. Several methods find rows by their Name string, so the names used here must stay
        /// in step everywhere.
        /// </summary>
        private ObservableCollection<DeviceConfigParameter> _advParams = new ObservableCollection<DeviceConfigParameter>();
        /// <summary>
        /// Built on first read of CfgSendCommand and set back to null when the active device is
        /// cleared, so a fresh command is built afterwards.
        /// </summary>
        private RelayCommand _cfgSendCommand = null;
        private RelayCommand _cfgRunFWUpdate = null;
        private RelayCommand _cfgCFGFWUpdate = null;
        private RelayCommand _cfgWLANFWUpdate = null;
        private RelayCommand _cfgAPPFWUpdate = null;
        private RelayCommand _cfgPICFWUpdate = null;
        private RelayCommand _autoLearn = null;
        /// <summary>
        /// A single converter shared by all instances, used only to turn the icon pack URI into an
        /// image.
        /// </summary>
        private static ImageSourceConverter ISC = new ImageSourceConverter();
        #endregion

        public DeviceConfigAppletViewModel(bool _dbgMode)
            : base("DeviceConfigAppletViewModel")
        {
            // Ties this view model to its layout content by the constant id.
            ContentId = AdvancedAppletContentId;
            Title = "Configuration";
            // The pack URI resolves an image compiled into the application's resources; the "as"
            // cast leaves IconSource null if the conversion does not give an ImageSource.
            IconSource = ISC.ConvertFromInvariantString("pack://application:,,,/Resources/Images/document.png") as ImageSource;
            dbgMode = _dbgMode;
        }

        #region Indirect Accesors
        public ReadOnlyObservableCollection<DeviceConfigParameter> AdvParams
        {
            get
            {
                // Each read makes a new read-only wrapper over the same backing collection, so
                // edits to _advParams show through; raising "AdvParams" makes bindings fetch a
                // fresh wrapper.
                return new ReadOnlyObservableCollection<DeviceConfigParameter>(_advParams);
            }
        }
        #endregion

        #region Commands

        public ICommand CfgSendCommand
        {
            get
            {
                // Lazily created once; the same command instance is returned until _cfgSendCommand
                // is reset in UpdateActiveDevice.
                if (_cfgSendCommand == null)
                    _cfgSendCommand = new RelayCommand(p => this.OnCfgSend(p), p => this.CfgSendCanExecute(p));

                return _cfgSendCommand;
            }
        }
        public ICommand CfgRunFWUpdate
        {
            get
            {
                if (_cfgRunFWUpdate == null)
                    _cfgRunFWUpdate = new RelayCommand(p => this.OnCfgRunFWUpdate(p), p => this.CfgRunFWUpdateCanExecute(p));

                return _cfgRunFWUpdate;
            }
        }
        private void OnCfgRunFWUpdate(object parameter)
        {
            // The parameter is used only when no device is active, and it then becomes the active
            // device; when ActiveDevice is already set, the parameter is ignored.
            if (ActiveDevice == null)
                ActiveDevice = (Device)parameter;
            
            // Generation 1 sends two flash images from the global runtime firmware; generation 2
            // looks up its image by family id.
            switch (ActiveDevice.Generation){
            case 1: 
                ActiveDevice.Tag.RUNFWTransfer(GlobalVariables.RuntimeFW.Flash0, GlobalVariables.RuntimeFW.Flash1);
                break;
            case 2:
                // Every entry whose Family equals the tag's family id starts a transfer, so
                // duplicate entries would each send; if none match, nothing is sent.
                foreach (var item in GlobalVariables.SecondGenFW)
                {
                    if (item.Family == ActiveDevice.Tag.IdFamily)
                    {
                        ActiveDevice.Tag.RUNFWTransfer(item.Flash);
                    }
                }
                break;
            case 3:
                
                break;
            }

        }
        private bool CfgRunFWUpdateCanExecute(object parameter)
        {
            if (ActiveDevice != null)
            {
                // Disabled while the tag reports a binary transfer in progress, and when no device
                // is active.
                if (ActiveDevice.Tag.TransferringBinary)
                    return false;
                return true;
            }
            return false;
        }

        public ICommand CfgCFGFWUpdate
        {
            get
            {
                if (_cfgCFGFWUpdate == null)
                    _cfgCFGFWUpdate = new RelayCommand(p => this.OnCfgCFGFWUpdate(p), p => this.CfgCFGFWUpdateCanExecute(p));

                return _cfgCFGFWUpdate;
            }
        }
        /// <summary>
        /// Same flow as OnCfgRunFWUpdate, but the config firmware transfer is used for both
        /// generations.
        /// </summary>
        private void OnCfgCFGFWUpdate(object parameter)
        {
            if (ActiveDevice == null)
                ActiveDevice = (Device)parameter;

            switch (ActiveDevice.Generation)
            {
            case 1:
                // Generation 1 sends the two flash images held in the global config firmware.
                ActiveDevice.Tag.CFGFWTransfer(GlobalVariables.ConfigFW.Flash0, GlobalVariables.ConfigFW.Flash1);
                break;
            case 2:
                foreach (var item in GlobalVariables.SecondGenFW)
                {
                    if (item.Family == ActiveDevice.Tag.IdFamily)
                    {
                        ActiveDevice.Tag.CFGFWTransfer(item.Flash);
                    }
                }
                break;
            case 3:

                break;
            }
        }
        private bool CfgCFGFWUpdateCanExecute(object parameter)
        {
            if (ActiveDevice != null)
            {
                if (ActiveDevice.Tag.TransferringBinary)
                    return false;
                return true;
            }
            return false;
        }

        public ICommand CfgWLANFWUpdate
        {
            get
            {
                if (_cfgWLANFWUpdate == null)
                    _cfgWLANFWUpdate = new RelayCommand(p => this.OnCfgWLANFWUpdate(p), p => this.CfgWLANFWUpdateCanExecute(p));

                return _cfgWLANFWUpdate;
            }
        }
        /// <summary>
        /// Gets the target device the same way as the runtime and config handlers.
        /// </summary>
        private void OnCfgWLANFWUpdate(object parameter)
        {
            if (ActiveDevice == null)
                ActiveDevice = (Device)parameter;

            // The WLAN image is taken from the first entry of the generation's firmware list
            // whatever the family, and the generation number is passed along; any other generation
            // sends nothing.
            switch (ActiveDevice.Generation)
            {
            case 2:
                ActiveDevice.Tag.WLANFWTransfer(GlobalVariables.SecondGenFW[0].WLANFlash, ActiveDevice.Generation);
                break;
            case 3:
                ActiveDevice.Tag.WLANFWTransfer(GlobalVariables.ThirdGenFW[0].WLANFlash, ActiveDevice.Generation);
                break;
            }
        }
        private bool CfgWLANFWUpdateCanExecute(object parameter)
        {
            if (ActiveDevice != null)
            {
                if (ActiveDevice.Tag.TransferringBinary)
                    return false;
                return true;
            }
            return false;
        }

        public ICommand CfgAPPFWUpdate
        {
            get
            {
                if (_cfgAPPFWUpdate == null)
                    _cfgAPPFWUpdate = new RelayCommand(p => this.OnCfgAPPFWUpdate(p), p => this.CfgAPPFWUpdateCanExecute(p));

                return _cfgAPPFWUpdate;
            }
        }
        private void OnCfgAPPFWUpdate(object parameter)
        {
            if (ActiveDevice == null)
                ActiveDevice = (Device)parameter;

            // Application firmware is sent only for generation 3 devices, using every
            // third-generation entry whose Family matches.
            if (ActiveDevice.Generation == 3)
            {
                foreach (var item in GlobalVariables.ThirdGenFW)
                {
                    if (item.Family == ActiveDevice.Tag.IdFamily)
                    {
                        ActiveDevice.Tag.APPFWTransfer(item.Flash);
                    }
                }
            }
        }
        private bool CfgAPPFWUpdateCanExecute(object parameter)
        {
            if (ActiveDevice != null)
            {
                if (ActiveDevice.Tag.TransferringBinary)
                    return false;
                return true;
            }
            return false;
        }

        public ICommand CfgPICFWUpdate
        {
            get
            {
                if (_cfgPICFWUpdate == null)
                    _cfgPICFWUpdate = new RelayCommand(p => this.OnCfgPICFWUpdate(p), p => this.CfgPICFWUpdateCanExecute(p));

                return _cfgPICFWUpdate;
            }
        }
        private void OnCfgPICFWUpdate(object parameter)
        {
            // Unlike the other firmware handlers, there is no fallback to the parameter here; the
            // active device is used as is.
            switch (ActiveDevice.Generation)
            {
            case 1:
                // Generation 1 takes the PIC image from the catalogue entry for the family, stored
                // as Base64 text and decoded to bytes before transfer, with the flag false.
                ActiveDevice.Tag.PICTransfer(Convert.FromBase64String(GlobalVariables.CatalogueMap[ActiveDevice.Tag.IdFamily].family.picFile), false);
                break;
            case 2:
                // For family id 8192 the PIC image comes from the catalogue and the flag is true;
                // other families use the matching firmware-list flash with the flag false.
                // Generation 3 follows the same split.
                if (ActiveDevice.Tag.IdFamily == 8192)
                {
                    ActiveDevice.Tag.PICTransfer(Convert.FromBase64String(GlobalVariables.CatalogueMap[ActiveDevice.Tag.IdFamily].family.picFile), true);
                }
                else
                {
                    foreach (var item in GlobalVariables.SecondGenFW)
                    {
                        if (item.Family == ActiveDevice.Tag.IdFamily)
                        {
                            ActiveDevice.Tag.PICTransfer(item.Flash, false);
                        }
                    }
                }
                break;
            case 3:
                if (ActiveDevice.Tag.IdFamily == 8192)
                    ActiveDevice.Tag.PICTransfer(Convert.FromBase64String(GlobalVariables.CatalogueMap[ActiveDevice.Tag.IdFamily].family.picFile), true);
                else
                {
                    foreach (var item in GlobalVariables.ThirdGenFW)
                    {
                        if (item.Family == ActiveDevice.Tag.IdFamily)
                        {
                            ActiveDevice.Tag.PICTransfer(item.Flash, false);
                        }
                    }
                }
                break;
            }
        }
        private bool CfgPICFWUpdateCanExecute(object parameter)
        {
            if (ActiveDevice != null)
            {
                if (ActiveDevice.Tag.TransferringBinary)
                    return false;
                return true;
            }
            return false;
        }

        public ICommand RunAutoLearn
        {
            get
            {
                if (_autoLearn == null)
                    _autoLearn = new RelayCommand(p => this.OnAutoLearn(p), p => this.OnAutoLearnCanExecute(p));

                return _autoLearn;
            }
        }
        /// <summary>
        /// The dialog is modal, so the code after ShowDialog runs only once it closes, and it acts
        /// only when the dialog set sendRCF.
        /// </summary>
        private void OnAutoLearn(object parameter)
        {

            frmAutoLearn a = new frmAutoLearn(ActiveDevice);
            a.ShowDialog();
            if (a.sendRCF)
            {
                foreach (DeviceConfigParameter parm in _advParams)
                {
                    // Matches the row names built in UpdateActiveDevice; both the row and the
                    // device are updated so the panel and the device agree.
                    if (parm.Name == "Subfamily")
                    {
                        parm.Value = "IS-IR-WIFI";
                        ActiveDevice.Subfamily = "IS-IR-WIFI";

                    }
                    if (parm.Name == "Model")
                    {
                        // The model name is built from the chosen code, for example rcfToSend 12
                        // gives "RCF_12".
                        parm.Value = "RCF_" + a.rcfToSend.ToString();
                        ActiveDevice.Model = "RCF_" + a.rcfToSend.ToString();
                    }
                }
                // Row values changed in place, so the collection itself raised nothing; this
                // notification makes the view rebind the list.
                OnPropertyChanged("AdvParams");

                // SendRCF looks the subfamily and model up from the tag's config parameters, not
                // from the values just written.
                SendRCF(a.rcfToSend);

            }
        }
        private bool OnAutoLearnCanExecute(object parameter)
        {
            // Available whenever a device is active; unlike the firmware commands, a running
            // transfer does not disable it.
            if (ActiveDevice != null)
            {
                return true;


            }
            return false;
        }

        #region Private Helpers

        private bool CfgSendCanExecute(object parameter)
        {
            {
                // The command parameter must be a Device or null; null disables the command.
                Device d = (Device)parameter;

                if (d != null)
                {
                    if (d.Tag.TransferringBinary)
                        return false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Resolves the selected subfamily and model names against the catalogue for the device's
        /// family, stores their ids on the tag, and for IR-WiFi devices also sends the matching
        /// remote-code file. DoPostTransferActions runs only when both names were found.
        /// </summary>
        private void OnCfgSend(object parameter)
        {
            try
            {
                Device d = (Device)parameter;
                // CfgParams[0] and [1] are the subfamily and model parameters, the same ones that
                // back the Subfamily and Model rows.
                string sf = d.Tag.CfgParams[0].GetValue();
                string model = d.Tag.CfgParams[1].GetValue();
                // a records that the subfamily name was found, b that a model with the chosen name
                // was found inside it.
                bool a = false, b = false;
                foreach (var item in GlobalVariables.CatalogueMap[d.Tag.IdFamily].family.subfamilies)
                {
                    if (item.name == sf)
                    {
                        a = true;
                        foreach (var m in item.models)
                        {
                            if (m.name == model)
                            {
                                b = true;
                                d.Tag.IdSubFamily = item.id;
                                d.Tag.IdModel = m.id;
                                if (d.DeviceType == DeviceObjectModel.DeviceTypes.DT_IR_WIFI)
                                {
                                    foreach (var rcf in GlobalVariables.CatalogueMap[d.Tag.IdFamily].rcf)
                                    {
                                        // The remote-code id comes from entry 78 of the model's
                                        // config bytes, and every catalogue RCF with that id is
                                        // transferred.
                                        int ecode = m.config[78];
                                        if (rcf.id == ecode)
                                        {
                                            d.Tag.RCFTransfer(rcf.file, rcf.id, rcf.version, rcf.crc);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Example: if the subfamily matches but no model in it has the chosen name, a is
                // true and b is false, so only the "valid model" message is shown and no
                // post-transfer actions run.
                if (!a)
                    MessageBox.Show("Please, select a valid family");
                else if (!b)
                    MessageBox.Show("Please, select a valid model");
                else
                    d.Tag.DoPostTransferActions();
            }
            catch (Exception ex)
            {
                // Every exception ends here with the same message, including a bad cast, a short
                // CfgParams list or a family missing from the catalogue.
                MessageBox.Show("Unable to send RCF. Please, reconnect with the device.");
            }
        }
        /// <summary>
        /// Repeats the subfamily and model lookup of OnCfgSend, but sends the RCF whose id equals
        /// rcfIndex and does not check the device type. It shows no messages and has no catch
        /// block, so lookup exceptions reach the caller.
        /// </summary>
        private void SendRCF(int rcfIndex)
        {
            string sf = ActiveDevice.Tag.CfgParams[0].GetValue();
            string model = ActiveDevice.Tag.CfgParams[1].GetValue();

            foreach (var item in GlobalVariables.CatalogueMap[ActiveDevice.Tag.IdFamily].family.subfamilies)
            {
                if (item.name == sf)
                {

                    foreach (var m in item.models)
                    {
                        if (m.name == model)
                        {

                            ActiveDevice.Tag.IdSubFamily = item.id;
                            ActiveDevice.Tag.IdModel = m.id;
                            foreach (var rcf in GlobalVariables.CatalogueMap[ActiveDevice.Tag.IdFamily].rcf)
                            {
                                if (rcf.id == rcfIndex)
                                {
                                    ActiveDevice.Tag.RCFTransfer(rcf.file, rcf.id, rcf.version, rcf.crc);
                                }
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Registered on the device tag in UpdateActiveDevice. Each row whose name appears below
        /// takes the device's current value; other rows, such as "Application FW Version", "Auto
        /// Learn" and "FirmwareLabel", keep their old value.
        /// </summary>
        protected void InfoNotifyCb(Device d)
        {
            foreach (var item in _advParams)
            {
                switch (item.Name)
                {
                case "Name": item.Value = d.Name; break;
                case "Reference": item.Value = d.Reference; break;
                case "MAC": item.Value = d.MAC; break;
                case "IP": item.Value = d.IP; break;
                case "Shift Temperature": item.Value = d.ShiftTemperature; break;
                case "Runtime FW Version": item.Value = d.FWVersion; break;
                case "Config FW Version": item.Value = d.ConfigFWVersion; break;
                case "WLAN FW Version": item.Value = d.WLANFWVersion; break;
                case "PIC FW Version": item.Value = d.Tag.PICFWVersion; break;
                case "Subfamily": item.Value = d.Subfamily; break;
                case "Model": item.Value = d.Model; break;
                }
                // This runs for each row, but setting the flag once has the same effect. It makes
                // the next UpdateActiveDevice call rebuild every row and refresh the device image.
                if (ActiveDevice != null)
                {
                    ActiveDevice.Tag.NeedRefresh = true;
                }
            }
            // Rows were changed in place, so the view is told to rebind AdvParams.
            OnPropertyChanged("AdvParams");
        }
        /// <summary>
        /// Builds the rows for d when the device changes or asks for a refresh, and registers for
        /// its notifications. It then compares d's firmware against known versions, offers at most
        /// one update prompt, and locks the editable rows while an update is pending. The base
        /// update is called last in both branches; a null d clears the panel.
        /// </summary>
        protected override void UpdateActiveDevice(Device d, bool forceUpdate = false)
        {
            if (d == null)
                System.Diagnostics.Debug.Print("UpdateActiveDevice (null)");
            else
                System.Diagnostics.Debug.Print("UpdateActiveDevice (" + d.MAC + ")");
            if (d != null)
            {
                // The view model is created with this applet's send command and is used here only
                // to refresh the device image.
                DevicesViewModel dvm = new DevicesViewModel(CfgSendCommand, false);
                if (d.Tag.NeedRefresh)
                    dvm.UpdateDeviceImage(d);
                // Rows are rebuilt when nothing was shown before, when the MAC differs from the
                // shown device, or when a refresh was requested; otherwise existing rows and their
                // values are kept.
                if (_device == null || _device.MAC != d.MAC || d.Tag.NeedRefresh)
                {
                    if (d.Tag.NeedRefresh)
                        dvm.UpdateDeviceImage(d);
                    // Cleared before rebuilding, so a refresh request is handled once until
                    // InfoNotifyCb sets it again.
                    d.Tag.NeedRefresh = false;
                    _advParams.Clear();
                    // Replaces any earlier callback on the device, so only this applet receives
                    // its info notifications; the unit shown before no longer sends them here.
                    if (_device != null && _device.MAC != d.MAC)
                        _device.Tag.InfoNotifyCb = null;
                    // Assigning rather than adding keeps a single callback on the tag.
                    d.Tag.InfoNotifyCb = new DeviceObjectModel.InfoNotify(InfoNotifyCb);
                    _advParams.Add(new DeviceConfigStringParameter { Name = "Name", Value = d.Name, ReadOnly = true });
                    _advParams.Add(new DeviceConfigStringParameter { Name = "Reference", Value = d.Reference, ReadOnly = true });
                    _advParams.Add(new DeviceConfigStringParameter { Name = "MAC", Value = d.MAC, ReadOnly = true });

                    _advParams.Add(new DeviceConfigStringParameter { Name = "IP", Value = d.IP, ReadOnly = true });
                    // The only editable field in the fixed group; CfgParams[2] supplies its
                    // choices and stays attached as the row's Tag.
                    _advParams.Add(new DeviceConfigEnumeratedParameter { Name = "Shift Temperature", ComboItems = new ObservableCollection<string>(d.Tag.CfgParams[2].AllowedValues), Value = d.ShiftTemperature, ReadOnly = false, Tag = d.Tag.CfgParams[2] });
                    if (!dbgMode)
                    {
                        // Generations below 3 show runtime and config versions, generation 3 shows
                        // application firmware instead, all show PIC, and generation 2 and above
                        // add WLAN.
                        if (d.Generation < 3)
                        {
                            _advParams.Add(new DeviceConfigStringParameter { Name = "Runtime FW Version", Value = d.FWVersion, ReadOnly = true });
                            _advParams.Add(new DeviceConfigStringParameter { Name = "Config FW Version", Value = d.ConfigFWVersion, ReadOnly = true });
                        }
                        if (d.Generation == 3)
                        {
                            _advParams.Add(new DeviceConfigStringParameter { Name = "Application FW Version", Value = d.Tag.AppVersion, ReadOnly = true });
                        }
                        _advParams.Add(new DeviceConfigStringParameter { Name = "PIC FW Version", Value = d.Tag.PICFWVersion, ReadOnly = true });
                        if (d.Generation >= 2)
                        {
                            _advParams.Add(new DeviceConfigStringParameter { Name = "WLAN FW Version", Value = d.Tag.WLANVersion, ReadOnly = true });
                        }
                        
                    }
                    else
                    {
                        // Same version layout as above, but each row has an "Update..." button
                        // bound to its firmware command.
                        if (d.Generation < 3)
                        {
                            _advParams.Add(new DeviceConfigStringUpdatableParameter { Name = "Runtime FW Version", Value = d.FWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgRunFWUpdate });
                            _advParams.Add(new DeviceConfigStringUpdatableParameter { Name = "Config FW Version", Value = d.ConfigFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgCFGFWUpdate });
                        }
                        if (d.Generation == 3)
                        {
                            _advParams.Add(new DeviceConfigStringUpdatableParameter { Name = "Application FW Version", Value = d.APPFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgAPPFWUpdate });
                        }
                        _advParams.Add(new DeviceConfigStringUpdatableParameter { Name = "PIC FW Version", Value = d.Tag.PICFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgPICFWUpdate });
                        if (d.Generation >= 2)
                        {
                            _advParams.Add(new DeviceConfigStringUpdatableParameter { Name = "WLAN FW Version", Value = d.WLANFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgWLANFWUpdate });
                        }

                    }
                    _advParams.Add(new DeviceConfigEnumeratedParameter { Name = "Subfamily", ComboItems = new ObservableCollection<string>(d.Tag.CfgParams[0].AllowedValues), Value = d.Subfamily, ReadOnly = false, Tag = d.Tag.CfgParams[0] });
                    // Links the config parameter back to its row, so each can reach the other.
                    _advParams[_advParams.Count - 1].Tag.DCP = (_advParams[_advParams.Count - 1]);
                    // Model choices are sorted alphabetically here, while Subfamily choices keep
                    // the order given by the config parameter.
                    _advParams.Add(new DeviceConfigEnumeratedParameter { Name = "Model", ComboItems = new ObservableCollection<string>((from x in d.Tag.CfgParams[1].AllowedValues orderby x select x).ToList()), Value = d.Model, ReadOnly = false, Tag = d.Tag.CfgParams[1] });
                    _advParams[_advParams.Count - 1].Tag.DCP = (_advParams[_advParams.Count - 1]);
                    // Only IR-WiFi devices get the Auto Learn button, and it is always the last
                    // row.
                    if (d.DeviceType == DeviceObjectModel.DeviceTypes.DT_IR_WIFI)
                    {
                        //autolearn button
                        _advParams.Add(new DeviceConfigButtonParameter { Name = "Auto Learn", Value = null, ButtonText = "Open Auto Learn", ButtonCmd = RunAutoLearn, NotReadOnly = true });

                    }
                }


                //Check versions against catalogue
                string fwVer = "0";
                // Catalogue targets default to "0". Any parts that do not parse as numbers also
                // read as 0, so a "0" target never counts as newer; an example is runtime and
                // config for generation 3.
                string cfgFwVer = "0";
                string wlanFwVer = "0";
                string picFwVer = "0";
                string appFwVer = "0";
                // Generation 1 uses the global runtime and config versions, with PIC from the
                // catalogue only when the family is listed; other generations use the firmware
                // list entry matching the family.
                switch (d.Generation)
                {
                    case 1:
                        fwVer = GlobalVariables.RuntimeFW.Version;
                        cfgFwVer = GlobalVariables.ConfigFW.Version;
                        wlanFwVer = "0";

                        if (GlobalVariables.CatalogueMap.ContainsKey(d.Tag.IdFamily))
                            picFwVer = GlobalVariables.CatalogueMap[d.Tag.IdFamily].family.picVersion;
                        break;
                    case 2:
                        // When several entries match the family, the last one wins because each
                        // match overwrites the targets.
                        foreach (var item in GlobalVariables.SecondGenFW)
                        {
                            if (Convert.ToInt32(item.Family) == d.Tag.IdFamily)
                            {
                                fwVer = item.VersionRUN;
                                cfgFwVer = item.VersionCFG;
                                picFwVer = item.VersionPIC;
                                wlanFwVer = item.VersionWLAN;
                            }
                        }
                        // Family 8192 takes its PIC target from the catalogue, overriding the
                        // firmware list, in line with where OnCfgPICFWUpdate gets its image.
                        if (d.Tag.IdFamily == 8192)
                            if (GlobalVariables.CatalogueMap.ContainsKey(d.Tag.IdFamily))
                            {
                                picFwVer = GlobalVariables.CatalogueMap[d.Tag.IdFamily].family.picVersion;
                            }
                        break;
                    case 3:
                        foreach (var item in GlobalVariables.ThirdGenFW)
                        {
                            if (Convert.ToInt32(item.Family) == d.Tag.IdFamily)
                            {
                                appFwVer = item.VersionAPP;
                                picFwVer = item.VersionPIC;
                                wlanFwVer = item.VersionWLAN;
                            }
                        }
                        if (d.Tag.IdFamily == 8192)
                            if (GlobalVariables.CatalogueMap.ContainsKey(d.Tag.IdFamily))
                            {
                                picFwVer = GlobalVariables.CatalogueMap[d.Tag.IdFamily].family.picVersion;
                            }
                        break;
                }
                // Example: device "1.2" against target "1.10" compares [1,2] with [1,10], giving
                // -1, so the runtime branch is taken.
                if (compareVersions(d.FWVersion, fwVer) < 0)
                {
                    // The else-if chain checks components in the order runtime, config,
                    // application, WLAN, then PIC. Only the first older one is considered, so one
                    // call shows at most one prompt, even if that component is already flagged. A
                    // prompt also needs an active device and an available device.
                    if (!d.Tag.MustUpdateRuntime && ActiveDevice != null && d.Available)
                    {
                        // The flag is set before asking, so a "No" answer still marks the
                        // component. The prompt is not repeated for this tag, and the flag keeps
                        // the panel locked below.
                        d.Tag.MustUpdateRuntime = true;
                        if (MessageBox.Show("This device is running an old firmware version. It is highly recommended to update it. Do you want to update it?",
                            "Device needs firmware update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            CfgRunFWUpdate.Execute(d);
                    }
                }
                else if (compareVersions(d.ConfigFWVersion, cfgFwVer) < 0)
                {
                    if (!d.Tag.MustUpdateConfig && ActiveDevice != null && d.Available)
                    {
                        d.Tag.MustUpdateConfig = true;
                        if (MessageBox.Show("This device is running an old firmware version. It is highly recommended to update it. Do you want to update it?",
                            "Device needs firmware update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            CfgCFGFWUpdate.Execute(d);
                    }
                }
                else if (compareVersions(d.APPFWVersion, appFwVer) < 0)
                {
                    if (!d.Tag.MustUpdateApp && ActiveDevice != null && d.Available)
                    {
                        d.Tag.MustUpdateApp = true;
                        if (MessageBox.Show("This device is running an old firmware version. It is highly recommended to update it. Do you want to update it?",
                            "Device needs firmware update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            CfgAPPFWUpdate.Execute(d);
                    }
                }
                else if (compareVersions(d.WLANFWVersion, wlanFwVer) < 0)
                {
                    if (!d.Tag.MustUpdateWLAN && ActiveDevice != null && d.Available)
                    {
                        d.Tag.MustUpdateWLAN = true;
                        if (MessageBox.Show("This device is running an old firmware version. It is highly recommended to update it. Do you want to update it?",
                            "Device needs firmware update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            CfgWLANFWUpdate.Execute(d);
                    }
                }
                else
                {
                    Catalogue c;
                    // PIC is checked only when the family has a catalogue entry; the entry itself
                    // is not used beyond that test.
                    if (GlobalVariables.CatalogueMap.TryGetValue(d.Tag.IdFamily, out c))
                    {
                        if (compareVersions(d.Tag.PICFWVersion, picFwVer) < 0)
                        {
                            if (!d.Tag.MustUpdatePIC && ActiveDevice != null && d.Available)
                            {
                                d.Tag.MustUpdatePIC = true;
                                if (MessageBox.Show("This device is running an old firmware version. It is highly recommended to update it. Do you want to update it?",
                                    "Device needs firmware update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                    CfgPICFWUpdate.Execute(d);
                            }
                        }
                    }
                }
                // Any pending update locks the Subfamily, Model and Shift Temperature rows and
                // turns the outdated version rows into update buttons.
                if (d.Tag.MustUpdateConfig || d.Tag.MustUpdatePIC || d.Tag.MustUpdateRuntime || d.Tag.MustUpdateWLAN || d.Tag.MustUpdateApp)
                {
                    // ind0 is Subfamily, ind1 Model, ind2 Auto Learn and ind3 Shift Temperature;
                    // -1 means the row was not found.
                    int ind0 = -1, ind1 = -1, ind2 = -1, ind3 = -1; ;
                    for (int i = 0; i < _advParams.Count; i++)
                    {
                        if (_advParams[i].Name == "Subfamily")
                            ind0 = i;
                        else if (_advParams[i].Name == "Model")
                            ind1 = i;
                        else if (_advParams[i].Name == "Shift Temperature")
                            ind3 = i;
                        else if (_advParams[i].Name == "Auto Learn")
                            ind2 = i;
                    }
                    // In the editable layout the second-to-last row is Subfamily or Model, both
                    // editable. After locking it is a read-only row, so this swap happens only
                    // once per rebuild.
                    if (!_advParams[_advParams.Count - 2].ReadOnly)
                    {
                        // Drops a leftover firmware notice row if one is last.
                        if (_advParams[_advParams.Count - 1].GetType() == typeof(DeviceConfigPlainString))
                            _advParams.RemoveAt(_advParams.Count - 1);
                        if (d.DeviceType == DeviceObjectModel.DeviceTypes.DT_IR_WIFI)
                        {
                            if (ind2 != -1)
                            {
                                _advParams.RemoveAt(ind2);
                            }
                        }
                        // Rows are removed from the highest index down, so earlier indices stay
                        // valid. Example, generation 2 outside debug mode: Shift 4, Subfamily 9,
                        // Model 10 and Auto Learn 11 are removed as 11, 10, 9, then 4.
                        _advParams.RemoveAt(ind1);
                        _advParams.RemoveAt(ind0);
                        _advParams.RemoveAt(ind3);
                        // The removed rows return at the end as read-only copies, with Subfamily
                        // choices now sorted, followed by the firmware notice and a disabled Auto
                        // Learn button for IR-WiFi devices.
                        _advParams.Add(new DeviceConfigEnumeratedParameter { Name = "Shift Temperature", ComboItems = new ObservableCollection<string>(d.Tag.CfgParams[2].AllowedValues), Value = d.ShiftTemperature, ReadOnly = true, Tag = d.Tag.CfgParams[2] });
                        _advParams.Add(new DeviceConfigEnumeratedParameter { Name = "Subfamily", ComboItems = new ObservableCollection<string>((from x in d.Tag.CfgParams[0].AllowedValues orderby x select x).ToList()), Value = d.Subfamily, ReadOnly = true, Tag = d.Tag.CfgParams[0] });
                        _advParams[_advParams.Count - 1].Tag.DCP = (_advParams[_advParams.Count - 1]);
                        _advParams.Add(new DeviceConfigEnumeratedParameter { Name = "Model", ComboItems = new ObservableCollection<string>((from x in d.Tag.CfgParams[1].AllowedValues orderby x select x).ToList()), Value = d.Model, ReadOnly = true, Tag = d.Tag.CfgParams[1] });
                        _advParams[_advParams.Count - 1].Tag.DCP = (_advParams[_advParams.Count - 1]);
                        _advParams.Add(new DeviceConfigPlainString { Name = "FirmwareLabel", Value = d.FWVersion, ReadOnly = true, Description = "Please, update firmware to proceed..." });
                       


                        if (d.DeviceType == DeviceObjectModel.DeviceTypes.DT_IR_WIFI)
                        {
                            //autolearn button
                            _advParams.Add(new DeviceConfigButtonParameter { Name = "Auto Learn", Value = null, ButtonText = "Open Auto Learn", ButtonCmd = RunAutoLearn, NotReadOnly = false });

                        }
                    }
                    // Each flagged component's row is replaced in place by an updatable row, so an
                    // update button appears even outside debug mode. First needs a row with that
                    // name and throws if none exists.
                    if (d.Tag.MustUpdateRuntime)
                    {
                        DeviceConfigParameter parm = _advParams.First(x => x.Name == "Runtime FW Version");
                        if (parm.GetType() != typeof(DeviceConfigStringUpdatableParameter))
                        {
                            int ind = _advParams.IndexOf(parm);
                            _advParams.RemoveAt(ind);
                            _advParams.Insert(ind, new DeviceConfigStringUpdatableParameter { Name = "Runtime FW Version", Value = d.FWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgRunFWUpdate });
                        }
                    }
                    if (d.Tag.MustUpdateConfig)
                    {
                        DeviceConfigParameter parm = _advParams.First(x => x.Name == "Config FW Version");
                        if (parm.GetType() != typeof(DeviceConfigStringUpdatableParameter))
                        {
                            int ind = _advParams.IndexOf(parm);
                            _advParams.RemoveAt(ind);
                            _advParams.Insert(ind, new DeviceConfigStringUpdatableParameter { Name = "Config FW Version", Value = d.ConfigFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgCFGFWUpdate });
                        }
                    }
                    if (d.Tag.MustUpdateApp)
                    {
                        DeviceConfigParameter parm = _advParams.First(x => x.Name == "Application FW Version");
                        if (parm.GetType() != typeof(DeviceConfigStringUpdatableParameter))
                        {
                            int ind = _advParams.IndexOf(parm);
                            _advParams.RemoveAt(ind);
                            _advParams.Insert(ind, new DeviceConfigStringUpdatableParameter { Name = "Application FW Version", Value = d.APPFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgAPPFWUpdate });
                        }
                    }
                    if (d.Tag.MustUpdateWLAN)
                    {
                        DeviceConfigParameter parm = _advParams.First(x => x.Name == "WLAN FW Version");
                        if (parm.GetType() != typeof(DeviceConfigStringUpdatableParameter))
                        {
                            int ind = _advParams.IndexOf(parm);
                            _advParams.RemoveAt(ind);
                            _advParams.Insert(ind, new DeviceConfigStringUpdatableParameter { Name = "WLAN FW Version", Value = d.WLANFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgWLANFWUpdate });
                        }
                    }
                    if (d.Tag.MustUpdatePIC)
                    {
                        DeviceConfigParameter parm = _advParams.First(x => x.Name == "PIC FW Version");
                        if (parm.GetType() != typeof(DeviceConfigStringUpdatableParameter))
                        {
                            int ind = _advParams.IndexOf(parm);
                            _advParams.RemoveAt(ind);
                            _advParams.Insert(ind, new DeviceConfigStringUpdatableParameter { Name = "PIC FW Version", Value = d.Tag.PICFWVersion, ReadOnly = true, ButtonText = "Update...", ButtonCmd = CfgPICFWUpdate });
                        }
                    }

                }
                base.UpdateActiveDevice(d, false);
            }
            else
            {
                // Dropping the cached command makes the next CfgSendCommand read build a new one.
                _cfgSendCommand = null;
                base.UpdateActiveDevice(d, false);
                _advParams.Clear();
                // Builds a new view model with the freshly created send command.
                DevicesViewModel dvm = new DevicesViewModel(CfgSendCommand, false);
            }
        }
        /// <summary>
        /// Returns -1, 0 or 1. Versions compare part by part, a missing part counting as 0: "1.10"
        /// is newer than "1.9", "2.0" is newer than "1.9.9" and equal to "2.0.0". Any exception,
        /// such as a null string, gives 0, which counts as equal and raises no prompt.
        /// </summary>
        private int compareVersions(string a, string b)
        {
            try
            {
                // Both strings are split into integer parts; a null string throws inside
                // parseVersion and ends in the catch below.
                int[] a1 = parseVersion(a);
                int[] b1 = parseVersion(b);
                // The shorter one is padded with zero parts.
                int length = Math.Max(a1.Length, b1.Length);
                Array.Resize(ref a1, length);
                Array.Resize(ref b1, length);

                int retval = 0;
                int i = 0;
                // The loop stops at the first differing part, so later parts do not matter:
                // [1,2,9] against [1,3,0] gives -1 at index 1.
                while (i < a1.Length && retval == 0)
                {
                    if (a1[i] > b1[i])
                        retval = 1;
                    else if (a1[i] < b1[i])
                        retval = -1;
                    else
                        i++;
                }
                return retval;
            }
            catch (Exception e)
            {
                return 0;
            }
        }
        private int[] parseVersion(string ver)
        {
            // Splits on dots only, so "1.2.3" gives three parts and "" gives one empty part that
            // becomes 0.
            string[] strArr = ver.Split('.');
            int[] intArr = new int[strArr.Length];
            for (int i = 0; i < strArr.Length; i++)
            {
                // Parts that are not integers count as 0, for example "2.x.5" gives [2,0,5].
                if (!Int32.TryParse(strArr[i], out intArr[i]))
                    intArr[i] = 0;
            }
            return intArr;
        }
        #endregion
        #endregion
    }
}
