/*
 * Represents one networked device reached through SYVAVIOClient on TCP port 3310, and keeps its
 * identity, firmware versions, live signals and configuration entries in step with the lines the
 * device sends. Connect opens the client with rxLine and txLine as callbacks, and the handshake
 * then moves forward reply by reply. A manual connection sends ID, and the ID reply leads to INFO.
 * The INFO HASH reply sends LIMITS:* and starts a ping thread, and the first LIMITS reply requests
 * CFG:* and GET,1:*. rxLine parses each received line by its prefix, updating properties, Signals
 * and CfgParams and reporting through InfoNotifyCb and StatusNotifyCb. Firmware and RCF uploads
 * run on BackgroundWorker threads that hand a start address and data to the client and keep
 * TransferringBinary true until they complete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using TALTEVAN.APIInteraction;


namespace TALTEVAN
{

    /// <summary>
    /// State is shared between the caller's thread, the ping thread and the client's receive
    /// callbacks; _stopMonitor is the only volatile field.
    /// </summary>
    public class DeviceObjectModel
    {
        /// <summary>
        /// Category set in rxLine from the hex family id of an INFO HASH reply; DT_UNKNOWN covers
        /// any id not listed there.
        /// </summary>
        public enum DeviceTypes
        {
            DT_UNKNOWN = 0,
            DT_IR_WIFI = 1,
            DT_RC_ = 2,
            DT_AC_ = 3,
        };

        private const int DISCONNECT_TIMEOUT = 10;
        /// <summary>
        /// The ping loop in MonitorTCPClient uses five 600 ms sleeps, which add up to this same
        /// 3000 ms.
        /// </summary>
        private const int PING_PERIOD = 3000;

        /// <summary>
        /// Set once the first LIMITS reply has sent CFG:* and GET,1:*, so later LIMITS lines do not
        /// repeat those requests; a CFG reply clears it again.
        /// </summary>
        private bool cfgSent;

        /// <summary>
        /// Written by Disconnect and read by the ping thread, hence volatile; setting it ends
        /// MonitorTCPClient within one 600 ms sleep slice.
        /// </summary>
        private volatile bool _stopMonitor = false;
        /// <summary>
        /// True only after the INFO HASH reply has completed the handshake; Disconnect and both
        /// CLOSE replies clear it, and IsConnected exposes it.
        /// </summary>
        private bool _fullConnect = false;

        /// <summary>
        /// Delegate built in the constructor over an emitted initblk method; RCFTransfer uses it to
        /// fill a pinned buffer with 0xFF.
        /// </summary>
        private readonly MemorySetter _memset;

        /// <summary>
        /// Ping thread; MonitorTCPClient keeps looping only while this field still refers to the
        /// running thread, so assigning a new thread retires the old one at its next loop check.
        /// </summary>
        private Thread TCPMonitor;

        /// <summary>
        /// Device this model belongs to; the DeviceType setter writes through to it and
        /// DoPostTransferActions reads configuration values from its Tag, so it must not be null.
        /// </summary>
        private Device _Device;

        private byte[] _deviceInfo;
        /// <summary>
        /// Raw identity bytes, created lazily as 32 zero bytes and replaced wholesale by a decoded
        /// DEVICEINFO hex string, so after that its length follows the string. IdSubFamily and
        /// IdModel read bytes 0 to 3 and need at least four bytes.
        /// </summary>
        private byte[] DeviceInfo
        {
            get
            {
                if (_deviceInfo == null)
                    _deviceInfo = new byte[32];
                return (_deviceInfo);
            }
            set
            {
                _deviceInfo = value;
            }
        }

        /// <summary>
        /// Null whenever no link exists; Connect, Disconnect, failed sends and CLOSE replies set it
        /// back to null, so every user checks it first.
        /// </summary>
        private SYVAVIOClient ClientConnection { get; set; }

        /// <summary>
        /// Big-endian 16-bit value in bytes 0 and 1: bytes 0x01, 0x02 read as 0x0102 = 258. The
        /// setter keeps only the low 16 bits of the value.
        /// </summary>
        public int IdSubFamily
        {
            get
            {
                int tmp = 0;
                tmp = DeviceInfo[0];
                tmp <<= 8;
                tmp |= DeviceInfo[1];
                return (tmp);
            }
            set
            {
                DeviceInfo[0] = (byte)((value >> 8) & 0xff);
                DeviceInfo[1] = (byte)(value & 0xff);
            }
        }

        /// <summary>
        /// Same big-endian layout as IdSubFamily, held in bytes 2 and 3.
        /// </summary>
        public int IdModel
        {
            get
            {
                int tmp = 0;
                tmp = DeviceInfo[2];
                tmp <<= 8;
                tmp |= DeviceInfo[3];
                return (tmp);
            }
            set
            {
                DeviceInfo[2] = (byte)((value >> 8) & 0xff);
                DeviceInfo[3] = (byte)(value & 0xff);
            }
        }

        /// <summary>
        /// Called from rxLine with the owning Device after identity or version data changes; it
        /// runs on whichever thread delivers received lines.
        /// </summary>
        public delegate void InfoNotify(Device d);
        public InfoNotify InfoNotifyCb { get; set; }
        /// <summary>
        /// Called from HandleStatus with the whole Signals list after every CHN update.
        /// </summary>
        public delegate void StatusNotify(List<DeviceObjectSignal> _signals);
        public StatusNotify StatusNotifyCb { get; set; }

        private ICommand pInsertLog;
        public bool IsConnected { get { return _fullConnect; } }

        /// <summary>
        /// Log sink; rxLine and txLine pass it one formatted string per line when it is set.
        /// </summary>
        public ICommand InsertLog { get { return pInsertLog; } set { pInsertLog = value; } }

        public string Name { get; set; }
        public string Reference { get; set; }
        public bool CloseFlag { get; set; }
        public string Model { get; set; }
        public string Subfamily { get; set; }
        /// <summary>
        /// Set from the first hex field of an INFO HASH reply; the DEVICEINFO branch and
        /// SetCfgValue look it up in GlobalVariables.CatalogueMap.
        /// </summary>
        public int IdFamily { get; set; }
        public string MAC { get; set; }
        public string IP { get; set; }
        public bool IsManual { get; set; }
        public bool NonReconnect { get; set; }
        /// <summary>
        /// Stored without its last character: a CFG reply value of 20 is kept as 2, and
        /// DoPostTransferActions appends a 0 when sending it back.
        /// </summary>
        public string ShiftTemperature { get; set; }
        public int RSSI { get; set; }
        public string FWVersion { get; set; }
        public string ConfigFWVersion { get; set; }
        public string PICFWVersion { get; set; }
        public string WLANVersion { get; set; }
        public string AppVersion { get; set; }
        public bool MustUpdateRuntime { get; set; }
        public bool MustUpdateConfig { get; set; }
        public bool MustUpdateApp { get; set; }
        public bool MustUpdatePIC { get; set; }
        public bool MustUpdateWLAN { get; set; }
        public bool NeedRefresh { get; set; }
        public bool TransferringBinary { get; set; }
        /// <summary>
        /// Set by ID and HASH replies and by a manual Connect; while it is set and a client exists,
        /// Connect returns true at once.
        /// </summary>
        public bool Available { get; set; }
        public DateTime LastDiscovery { get; set; }
        /// <summary>
        /// Only an ID reply sets it, and only to 2 or 3; any other generation field leaves it as it
        /// was.
        /// </summary>
        public int Generation { get; set; }

        private DeviceTypes _deviceType;
        /// <summary>
        /// The setter also copies the value to the owning Device.
        /// </summary>
        public DeviceTypes DeviceType
        {
            get { return _deviceType; }
            set
            {
                _deviceType = value;
                _Device.DeviceType = value;
            }
        }

        public List<DeviceObjectSignal> Signals { get; set; }
        /// <summary>
        /// The constructor fixes the order: index 0 Subfamily, 1 Model, 2 Shift Temperature.
        /// rxLine, SetCfgValue and DoPostTransferActions address the entries by these indexes, so
        /// the order must not change.
        /// </summary>
        public List<DeviceObjectConfigParameter> CfgParams { get; set; }

        /// <summary>
        /// Builds the memset helper first, then the empty signal list and the three configuration
        /// entries.
        /// </summary>
        public DeviceObjectModel(Device d)
        {
            _Device = d;

            // Static method with the signature (IntPtr, byte, int), matching MemorySetter, and
            // owned by this type.
            DynamicMethod method = new DynamicMethod(
                    "memset",
                    MethodAttributes.Public | MethodAttributes.Static,
                    CallingConventions.Standard,
                    typeof(void),
                    new Type[] { typeof(IntPtr), typeof(byte), typeof(Int32) },
                    typeof(DeviceObjectModel), false);

            ILGenerator gen = method.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0); //First Parameter a pointer to a RAM Destination
            gen.Emit(OpCodes.Ldarg_1); //Second Parameter the value is going to be set
            gen.Emit(OpCodes.Ldarg_2); //Third Parameter the number of Bytes to be set
            gen.Emit(OpCodes.Initblk); //A built-in OpCodes to set the bytes region

            gen.Emit(OpCodes.Ret);

            // CreateDelegate binds the emitted method to MemorySetter; the two signatures must
            // match exactly or this throws.
            _memset = (MemorySetter)method.CreateDelegate(typeof(MemorySetter));

            // Starts false so that the first LIMITS reply sends the configuration requests.
            cfgSent = false;
            CloseFlag = false;
            Signals = new List<DeviceObjectSignal>();
            CfgParams = new List<DeviceObjectConfigParameter>();
            // These three entries start with no value; rxLine fills them from DEVICEINFO, HASH and
            // AMBTEMPOFFSET replies.
            CfgParams.Add(new DeviceObjectConfigParameter(this, null, "Subfamily", false));
            CfgParams.Add(new DeviceObjectConfigParameter(this, null, "Model", false));
            CfgParams.Add(new DeviceObjectConfigParameter(this, null, "Shift Temperature", false));
        }

        /// <summary>
        /// With no client, opens one to IP on port 3310 with rxLine and txLine as callbacks. A
        /// manual connection sends ID, waits one second and marks the device available at once;
        /// otherwise it sends INFO and leaves the rest to the replies. If the connect fails, the
        /// client is dropped so the next call starts fresh. With a client already present, it
        /// returns true while Available holds; otherwise it tears the client down and calls itself
        /// again.
        /// </summary>
        public bool Connect()
        {
            if (ClientConnection == null)
            {
                ClientConnection = new SYVAVIOClient(IP, 3310, rxLine, txLine);
                bool retVal = ClientConnection.connect(IsManual);
                if (retVal && IsManual)
                {
                    retVal = ClientConnection.Send("ID");
                    Thread.Sleep(1000);
                    TransferringBinary = false;
                    MustUpdateRuntime = false;
                    MustUpdateConfig = false;
                    MustUpdateApp = false;
                    MustUpdatePIC = false;
                    LastDiscovery = DateTime.UtcNow;
                    Available = true;
                }
                else if (retVal)
                {
                    retVal = ClientConnection.Send("INFO");
                    TransferringBinary = false;
                    MustUpdateRuntime = false;
                    MustUpdateConfig = false;
                    MustUpdatePIC = false;
                }
                else
                    ClientConnection = null;
                // The result is the result of the ID or INFO send, not of the handshake that
                // follows through rxLine.
                return retVal;
            }
            else
            {
                if (Available)
                    return true;
                else
                {
                    ClientConnection.disconnect();
                    ClientConnection = null;
                    // ClientConnection is null at this point, so the recursive call takes the
                    // first branch and cannot recurse again.
                    return Connect();
                }
            }
        }

        /// <summary>
        /// Sets _stopMonitor before closing so the ping thread stops sending. Returns false when
        /// there was no client, otherwise the client's disconnect result.
        /// </summary>
        public bool Disconnect()
        {
            if (ClientConnection != null)
            {
                _stopMonitor = true;
                bool retVal = ClientConnection.disconnect();
                ClientConnection = null;
                _fullConnect = false;
                return retVal;
            }
            else
                return false;
        }

        /// <summary>
        /// Sends only over a client that reports itself connected and never opens one; the result
        /// says whether such a client was present, not whether Send succeeded.
        /// </summary>
        public bool SendCommand(string text)
        {
            if ((ClientConnection != null) && ClientConnection.connected())
                ClientConnection.Send(text);
            else
                return false;
            return true;
        }

        /// <summary>
        /// Body of the ping thread: sends PING about every 3000 ms, split into five 600 ms sleeps
        /// with a stop check before each, so Disconnect takes effect within one slice. The loop
        /// also ends when ClientConnection becomes null or TCPMonitor refers to a newer thread.
        /// </summary>
        private void MonitorTCPClient()
        {
            while ((ClientConnection != null) && (!_stopMonitor) && (TCPMonitor == Thread.CurrentThread))
            {
                if (_stopMonitor)
                    return;
                Thread.Sleep(600);
                if (_stopMonitor)
                    return;
                Thread.Sleep(600);
                if (_stopMonitor)
                    return;
                Thread.Sleep(600);
                if (_stopMonitor)
                    return;
                Thread.Sleep(600);
                if (_stopMonitor)
                    return;
                Thread.Sleep(600);
                // Checked again because CLOSE replies or failed sends can clear ClientConnection
                // during the sleeps.
                if (ClientConnection != null)
                    ClientConnection.Send("PING");
            }
        }

        /// <summary>
        /// Progress callback for the client transfer; arg is the tuple built in binaryXfer_DoWork.
        /// It reports 100 minus the remaining share: with totalLength 1000 and currentAddress 250,
        /// progress = 100 × 750 / 1000 = 75, so 25 is reported, with currentAddress as UserState.
        /// </summary>
        private void binaryXferCallback(object arg, uint currentAddress)
        {
            Tuple<BackgroundWorker, uint, uint> t = (Tuple<BackgroundWorker, uint, uint>)arg;
            BackgroundWorker worker = t.Item1;
            uint startAddress = t.Item2;
            uint totalLength = t.Item3;

            uint progress = (100 * (totalLength - currentAddress)) / totalLength;
            worker.ReportProgress((int)(100 - progress), currentAddress);
        }

        /// <summary>
        /// Runs on the worker thread: e.Argument holds the start address and data, which are
        /// repackaged with the worker and the data length for the callback. It connects first when
        /// no client exists and skips the transfer if that fails; the worker completes when
        /// binaryXFER returns.
        /// </summary>
        private void binaryXfer_DoWork(object sender, DoWorkEventArgs e)
        {
            Tuple<uint, byte[]> t = (Tuple<uint, byte[]>)e.Argument;
            Tuple<BackgroundWorker, uint, uint> tData = new Tuple<BackgroundWorker, uint, uint>((BackgroundWorker)sender, t.Item1, (uint)t.Item2.Length);

            if (ClientConnection != null || Connect())
            {
                ClientConnection.binaryXFER(t.Item1, t.Item2, binaryXferCallback, tData);
            }
        }

        /// <summary>
        /// Unboxes UserState as uint, which binaryXferCallback supplies as the current address; any
        /// other boxed type would throw.
        /// </summary>
        private void binaryXfer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            uint percentage = (uint)e.UserState;
        }

        /// <summary>
        /// Used only by RCFTransfer: DoPostTransferActions resends the device info and temperature
        /// offset before TransferringBinary is cleared.
        /// </summary>
        private void binaryXferRCF_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DoPostTransferActions();

            binaryXfer_WorkerCompleted(sender, e);
        }
        /// <summary>
        /// Clears TransferringBinary whether the transfer succeeded, failed or was skipped.
        /// </summary>
        private void binaryXfer_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            TransferringBinary = false;
        }

        /// <summary>
        /// Same progress formula as binaryXferCallback.
        /// </summary>
        private void postXferCallback(object arg, uint currentAddress)
        {
            Tuple<BackgroundWorker, uint, uint> t = (Tuple<BackgroundWorker, uint, uint>)arg;
            BackgroundWorker worker = t.Item1;
            uint startAddress = t.Item2;
            uint totalLength = t.Item3;

            uint progress = (100 * (totalLength - currentAddress)) / totalLength;
            worker.ReportProgress((int)(100 - progress), currentAddress);
        }

        /// <summary>
        /// Counterpart of binaryXfer_DoWork that hands the data to the client's PostXFER;
        /// WLANFWTransfer uses it for generation 3.
        /// </summary>
        private void postXfer_DoWork(object sender, DoWorkEventArgs e)
        {
            Tuple<uint, byte[]> t = (Tuple<uint, byte[]>)e.Argument;
            Tuple<BackgroundWorker, uint, uint> tData = new Tuple<BackgroundWorker, uint, uint>((BackgroundWorker)sender, t.Item1, (uint)t.Item2.Length);

            if (ClientConnection != null || Connect())
            {
                ClientConnection.PostXFER(t.Item1, t.Item2, binaryXferCallback, tData);
            }
        }

        /// <summary>
        /// Same unboxing as binaryXfer_ProgressChanged.
        /// </summary>
        private void postXfer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            uint percentage = (uint)e.UserState;
        }

        /// <summary>
        /// Clears TransferringBinary once the PostXFER worker ends.
        /// </summary>
        private void postXfer_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            TransferringBinary = false;
        }

        /// <summary>
        /// Splits a bracketed list at its commas: "[0,1,2]" gives 0, 1 and 2. Text that does not
        /// start with [ and end with ] gives an empty list, and an empty string throws inside the
        /// try and also gives an empty list. "[]" gives one empty string, because the loop body
        /// runs once before the length test.
        /// </summary>
        private List<string> ExtractRange(string range)
        {
            List<string> ret = new List<string>();
            try
            {
                if (range[0] == '[')
                {
                    if (range[range.Length - 1] == ']')
                    {
                        string s1 = range.Substring(1, range.Length - 2);
                        do
                        {
                            int pos = s1.IndexOf(',');
                            // A comma at position 0 is not taken as a separator, so "[,5]" gives
                            // the single item ",5".
                            if (pos > 0)
                            {
                                ret.Add(s1.Substring(0, pos));
                                s1 = s1.Substring(pos + 1);
                            }
                            else
                            {
                                ret.Add(s1);
                                s1 = "";
                            }
                        } while (s1.Length > 0);
                    }
                }
            }
            catch
            {

            }
            return ret;
        }

        /// <summary>
        /// Creates a signal only for the nine names listed and only when none with that name exists
        /// yet; unknown names and duplicates are ignored. Enumerated signals take their allowed
        /// values from the limits list, while value is passed only to the scalar and text kinds.
        /// </summary>
        private void AddNewSignal(string signal, string limits, string value = null)
        {
            List<string> lim = ExtractRange(limits);
            DeviceObjectSignal existingSignal = Signals.Find(x => x.Name == signal);
            if (existingSignal == null)
            {
                switch (signal)
                {
                    case "ONOFF":
                        Signals.Add(new DeviceObjectEnumeratedSignal(this, signal, lim, false, "On Off"));
                        break;
                    case "MODE":
                        Signals.Add(new DeviceObjectEnumeratedSignal(this, signal, lim, false, "Mode"));
                        break;
                    case "FANSP":
                        Signals.Add(new DeviceObjectEnumeratedSignal(this, signal, lim, false, "Fan Speed"));
                        break;
                    case "VANEUD":
                        Signals.Add(new DeviceObjectEnumeratedSignal(this, signal, lim, false, "Vanes Up / Down"));
                        break;
                    case "VANELR":
                        Signals.Add(new DeviceObjectEnumeratedSignal(this, signal, lim, false, "Vanes Left / Right"));
                        break;
                    case "SETPTEMP":
                        int min, max;
                        // Without two limits, as when HandleStatus calls with an empty range, the
                        // setpoint bounds default to 100 and 350; limits "[160,300]" give 160 and
                        // 300. A non-numeric limit makes int.Parse throw.
                        if (lim.Count < 2)
                        {
                            min = 100;
                            max = 350;
                        }
                        else
                        {
                            min = int.Parse(lim[0]);
                            max = int.Parse(lim[1]);
                        }
                        Signals.Add(new DeviceObjectScalarSignal(this, signal, min, max, false, value, "Setpoint Temperature"));
                        break;
                    case "AMBTEMP":
                        // AMBTEMP, ERRCODE and ERRSTATUS ignore the limits, use fixed ranges and
                        // pass true where the signals above pass false.
                        Signals.Add(new DeviceObjectScalarSignal(this, signal, -400, 1500, true, value, "Ambient Temperature"));
                        break;
                    case "ERRCODE":
                        Signals.Add(new DeviceObjectScalarSignal(this, signal, 0, 65535, true, value, "Error Code"));
                        break;
                    case "ERRSTATUS":
                        Signals.Add(new DeviceObjectTextSignal(this, signal, true, value, "Error Status"));
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Finds the signal by name with a linear scan and passes it the new value; an unseen name
        /// goes to AddNewSignal with no limits and its first value. StatusNotifyCb then receives
        /// the full list, even when the name was unknown and nothing was added.
        /// </summary>
        private void HandleStatus(string signal, string value)
        {
            bool found = false;
            int found_idx = 0;
            while (found_idx < Signals.Count && !found)
            {
                if (Signals[found_idx].Name == signal)
                    found = true;
                else
                    found_idx += 1;
            }
            if (found)
            {
                Signals[found_idx].Status(value);
            }
            else
            {
                AddNewSignal(signal, "", value);
            }
            if (StatusNotifyCb != null)
                StatusNotifyCb(Signals);
        }

        /// <summary>
        /// Receive callback from the client: logs the line, then acts on its prefix. The prefix
        /// tests run in order and the first match wins, so CLOSE:MAXCONN is tested before the
        /// shorter CLOSE that it also starts with. A line rendered as hex has a space as its third
        /// character and no letters past F, so it matches no prefix and is only logged.
        /// </summary>
        private void rxLine(byte[] l, bool asciiPrintable, bool encrypted)
        {
            string lineToHanle = "";
            string logString;
            if (!asciiPrintable)
            {

                // Non-printable lines are logged as two-digit hex bytes, each followed by a space:
                // bytes 0x0A, 0x1B become "0A 1B ".
                StringBuilder hexidecimal = new StringBuilder(l.Length * 3);

                foreach (byte b in l)
                    hexidecimal.AppendFormat("{0:X2} ", b);

                lineToHanle = hexidecimal.ToString();
            }
            else
            {
                lineToHanle = UnicodeEncoding.ASCII.GetString(l);
            }
            logString = "> [rx]";
            // A # after the direction tag marks an encrypted line in the log.
            logString += encrypted ? "# " : "  ";
            logString += lineToHanle;
            if (pInsertLog != null)
            {
                // PONG lines get the device MAC in front.
                if (logString.Contains("PONG"))
                    pInsertLog.Execute(MAC + " - " + logString);
                else
                    pInsertLog.Execute(logString);
            }

            // Expected form CHN,<n>:<signal>,<value>. For "CHN,1:MODE,3", sin is ",1:MODE,3"; the
            // colon is at 2 and n parses to 1; nextchain is ":MODE,3" with its comma at 5, so
            // signal is MODE and value is 3. Lines whose number does not parse or that lack the
            // comma are ignored.
            if ((lineToHanle.Length >= 3) && (lineToHanle.Substring(0, 3) == "CHN"))
            {
                if (lineToHanle.Length > 3)
                {
                    string sin = lineToHanle.Substring(3);
                    int numCh = 0;
                    if (sin.Length > 1)
                    {
                        if (sin[0] == ',')
                        {
                            int sec = sin.IndexOf(':', 1);
                            if (sec > 0 && int.TryParse(sin.Substring(1, sec - 1), out numCh))
                            {
                                string nextchain = sin.Substring(sec);
                                int pos = nextchain.IndexOf(',', 1);
                                if (pos > 0)
                                {
                                    string signal, value;
                                    signal = nextchain.Substring(1, pos - 1);
                                    value = nextchain.Substring(pos + 1);
                                    HandleStatus(signal, value);
                                    Thread.Sleep(100);
                                }
                            }
                        }
                    }
                }
            }
            else if ((lineToHanle.Length >= 6) && (lineToHanle.Substring(0, 6) == "LIMITS"))
            {
                // Expected form LIMITS:<signal>,<range>: "LIMITS:MODE,[0,1,2]" adds MODE with
                // allowed values 0, 1 and 2 unless that signal already exists.
                string parameter, rg;
                string sin = lineToHanle.Substring(6);
                if (sin.Length > 0 && sin[0] == ':')
                {
                    int sec = sin.IndexOf(',', 1);
                    if (sec > 0)
                    {
                        parameter = sin.Substring(1, sec - 1);
                        rg = sin.Substring(sec + 1);
                        AddNewSignal(parameter, rg, null);
                    }
                }
                // Runs whether or not the line parsed: the first LIMITS reply requests all
                // configuration values and channel 1 values, and cfgSent stops later LIMITS lines
                // from repeating this.
                if (!cfgSent)
                {
                    ClientConnection.Send("CFG:*");
                    ClientConnection.Send("GET,1:*");
                    cfgSent = true;
                }
            }
            else if ((lineToHanle.Length >= 3) && (lineToHanle.Substring(0, 3) == "CFG"))
            {
                // Clearing cfgSent here means a LIMITS line that arrives after a CFG reply sends
                // the requests again.
                cfgSent = false;
                string _parameter = "";
                string _value = "";
                // Splits CFG:<name>,<value>: "CFG:AMBTEMPOFFSET,-30" gives the name AMBTEMPOFFSET
                // and the value -30. With no comma, the whole remainder becomes the name and the
                // value stays empty.
                int two = lineToHanle.IndexOf(':');
                if (two > 0)
                {
                    _parameter = lineToHanle.Substring(two + 1);
                    two = _parameter.IndexOf(',');
                    if (two > 0)
                    {
                        _value = _parameter.Substring(two);
                        if (_value.Length > 1)
                            _value = _value.Substring(1);
                        else
                            _value = "";
                        _parameter = _parameter.Substring(0, two);
                    }
                }
                switch (_parameter)
                {
                    case "DEVICEINFO":
                        // Replaces DeviceInfo with the decoded hex; an odd final digit is dropped,
                        // and a non-hex digit throws out of rxLine.
                        DeviceInfo = getByteArrayFromHexString(_value);
                        break;
                    case "AMBTEMPOFFSET":
                        // Drops the last character unless the value is 0 or empty: -30 becomes -3
                        // and 20 becomes 2. DoPostTransferActions adds the 0 back.
                        if (_value == "0" || _value == "")
                            ShiftTemperature = _value;
                        else
                            ShiftTemperature = _value.Substring(0, _value.Length - 1);
                        CfgParams[2].SetValue(ShiftTemperature);
                        // Offset choices from -5 to 5 for the Shift Temperature entry.
                        List<string> comboitems = new List<string>();
                        comboitems.Add("-5");
                        comboitems.Add("-4");
                        comboitems.Add("-3");
                        comboitems.Add("-2");
                        comboitems.Add("-1");
                        comboitems.Add("0");
                        comboitems.Add("1");
                        comboitems.Add("2");
                        comboitems.Add("3");
                        comboitems.Add("4");
                        comboitems.Add("5");
                        CfgParams[2].AllowedValues = comboitems;
                        Thread.Sleep(200);
                        if (InfoNotifyCb != null)
                            InfoNotifyCb(_Device);
                        NeedRefresh = true;
                        break;
                    default:
                        break;
                }
            }
            else if ((lineToHanle.Length >= 4) && (lineToHanle.Substring(0, 4) == "INFO"))
            {
                // Splits INFO:<label>,<value> the same way as the CFG branch.
                string label = "";
                string value = "";
                int two = lineToHanle.IndexOf(':');
                if (two > 0)
                {
                    label = lineToHanle.Substring(two + 1);
                    two = label.IndexOf(',');
                    if (two > 0)
                    {
                        value = label.Substring(two);
                        if (value.Length > 1)
                            value = value.Substring(1);
                        else
                            value = "";
                        label = label.Substring(0, two);
                    }
                }
                switch (label)
                {
                    // Each version label stores its value and notifies InfoNotifyCb.
                    case "CFGVERSION":
                        ConfigFWVersion = value;
                        if (InfoNotifyCb != null)
                            InfoNotifyCb(_Device);
                        break;
                    case "RUNVERSION":
                        FWVersion = value;
                        if (InfoNotifyCb != null)
                            InfoNotifyCb(_Device);
                        break;
                    case "WLANVERSION":
                        WLANVersion = value;
                        if (InfoNotifyCb != null)
                            InfoNotifyCb(_Device);
                        break;
                    case "APPVERSION":
                        AppVersion = value;
                        if (InfoNotifyCb != null)
                            InfoNotifyCb(_Device);
                        break;
                    // Fills the Subfamily choices from the catalogue entry for IdFamily. When both
                    // the subfamily id and the model id in the new DeviceInfo are found there, it
                    // also sets Subfamily and Model. IdFamily is set by the HASH reply, so while
                    // it is still 0 only DeviceInfo changes.
                    case "DEVICEINFO":
                        DeviceInfo = getByteArrayFromHexString(value);
                        Subfamily subfamily = null;
                        int idFamily = IdFamily;
                        List<string> comboitems = new List<string>();
                        if (idFamily != 0)
                        {
                            Catalogue catalogue;
                            if (GlobalVariables.CatalogueMap.TryGetValue(idFamily, out catalogue))
                            {
                                foreach (Subfamily s in GlobalVariables.CatalogueMap[idFamily].family.subfamilies)
                                {
                                    comboitems.Add(s.name);
                                    if (s.id == IdSubFamily)
                                        subfamily = s;
                                }
                            }
                            // Assigned even when the family is missing from the catalogue, which
                            // leaves an empty list.
                            CfgParams[0].AllowedValues = comboitems;

                            if (subfamily != null)
                            {
                                Model model = null;
                                foreach (Model m in subfamily.models)
                                {
                                    if (m.id == IdModel)
                                    {
                                        model = m;
                                        break;
                                    }
                                }
                                if (model != null)
                                {
                                    Subfamily = subfamily.name;
                                    Model = model.name;
                                    CfgParams[0].SetValue(Subfamily);
                                    CfgParams[1].SetValue(Model);
                                }
                            }

                            if (InfoNotifyCb != null)
                                InfoNotifyCb(_Device);
                        }
                        break;
                    // The value is colon-separated hex: the family id, then a word whose high and
                    // low bytes form PICFWVersion. For "0700:0105", idF is 0x700 = 1792,
                    // PICFWVersion is "1.5" and DeviceType becomes DT_AC_. With fewer than two
                    // fields or a non-hex field, the branch ends with nothing changed and the
                    // handshake is not completed.
                    case "HASH":
                        string[] values = value.Split(':');
                        if (values.Length < 2)
                            break;
                        int idF, hashvalue;
                        if (!Int32.TryParse(values[0], System.Globalization.NumberStyles.HexNumber, null, out idF)
                            || !Int32.TryParse(values[1], System.Globalization.NumberStyles.HexNumber, null, out hashvalue))
                            break;
                        IdFamily = idF;
                        PICFWVersion = ((hashvalue >> 8) & 0xff).ToString() + '.' + (hashvalue & 0xff).ToString();
                        List<string> comboitems1 = new List<string>();
                        Catalogue cat1;
                        Subfamily subfamily1 = null;
                        if (GlobalVariables.CatalogueMap.TryGetValue(idF, out cat1))
                        {
                            foreach (Subfamily s in GlobalVariables.CatalogueMap[idF].family.subfamilies)
                            {
                                comboitems1.Add(s.name);
                                if (s.id == IdSubFamily)
                                    subfamily1 = s;
                            }
                        }
                        // Maps the family id to a device category; any id not listed gives
                        // DT_UNKNOWN.
                        if ((idF == 8192))
                        {
                            DeviceType = DeviceTypes.DT_IR_WIFI;
                        }
                        else if ((idF == 1792) || (idF == 3072) || (idF == 1280) || (idF == 1280) || (idF == 4864))
                        {
                            DeviceType = DeviceTypes.DT_AC_;
                        }
                        else if ((idF == 2049) || (idF == 3328) || (idF == 4096) || (idF == 5376) || (idF == 7936))
                        {
                            DeviceType = DeviceTypes.DT_RC_;
                        }
                        else
                        {
                            DeviceType = DeviceTypes.DT_UNKNOWN;
                        }
                        CfgParams[0].AllowedValues = comboitems1;

                        // Subfamily and Model are set only when both ids from DeviceInfo match the
                        // catalogue; otherwise, for family 8192, they come from the extra HASH
                        // fields below.
                        if (subfamily1 != null)
                        {
                            Model model = null;
                            foreach (Model m in subfamily1.models)
                            {
                                if (m.id == IdModel)
                                {
                                    model = m;
                                    break;
                                }
                            }
                            if (model != null)
                            {
                                Subfamily = subfamily1.name;
                                Model = model.name;
                                CfgParams[0].SetValue(Subfamily);
                                CfgParams[1].SetValue(Model);
                            }
                        }
                        else if (idF == 8192)
                        {
                            // This fallback needs five hex fields, and the third becomes the model
                            // suffix in decimal: a field of 0A gives RCF_10. A missing or non-hex
                            // field ends the branch before LIMITS:* is sent, so the handshake is
                            // not completed.
                            if (values.Length < 5)
                                break;
                            int sub, device, idLatestFW;
                            if (!Int32.TryParse(values[2], System.Globalization.NumberStyles.HexNumber, null, out sub)
                                || !Int32.TryParse(values[3], System.Globalization.NumberStyles.HexNumber, null, out device)
                                || !Int32.TryParse(values[4], System.Globalization.NumberStyles.HexNumber, null, out idLatestFW))
                                break;

                            Subfamily = "IS-IR-WIFI";
                            Model = "RCF_" + sub.ToString();
                            CfgParams[0].SetValue(Subfamily);
                            CfgParams[1].SetValue(Model);
                        }

                        if (InfoNotifyCb != null)
                            InfoNotifyCb(_Device);

                        // Completes the handshake: requests all signal limits, marks the device
                        // available and starts a new background ping thread. A second HASH reply
                        // starts another thread, and the earlier one exits because TCPMonitor no
                        // longer refers to it.
                        ClientConnection.Send("LIMITS:*");
                        Available = true;
                        TCPMonitor = new Thread(MonitorTCPClient);
                        _stopMonitor = false;
                        TCPMonitor.IsBackground = true;
                        TCPMonitor.Start();
                        _fullConnect = true;
                        break;
                    default:
                        break;
                }
                // Set after every INFO line, whatever its label.
                NeedRefresh = true;
            }
            else if ((lineToHanle.Length >= 13) && (lineToHanle.Substring(0, 13) == "CLOSE:MAXCONN"))
            {
                // The device refused the connection: the client is closed, NonReconnect is set,
                // and a modal message box blocks this receive callback until it is dismissed.
                CloseFlag = true;
                ClientConnection.disconnect();
                ClientConnection = null;
                _fullConnect = false;
                Available = false;
                NonReconnect = true;
                MessageBox.Show("Connection rejected with device " + Reference + ": Max Connections. If you want to reconnect, click on the device again.", "Attention", MessageBoxButton.OK, MessageBoxImage.Information);
                NonReconnect = true;
                Available = false;
                NeedRefresh = true;

            }
            else if ((lineToHanle.Length >= 5) && (lineToHanle.Substring(0, 5) == "CLOSE"))
            {
                // Any other CLOSE line closes the client and shows a modal message about the
                // finished transfer before asking for a refresh.
                CloseFlag = true;
                ClientConnection.disconnect();
                ClientConnection = null;
                _fullConnect = false;
                Available = false;
                MessageBox.Show("Firmware transfer finished, device will be restarted. Please, press on refresh button", "Transfer finished", MessageBoxButton.OK, MessageBoxImage.Information);
                NeedRefresh = true;
            }
            else if ((lineToHanle.Length >= 5) && (lineToHanle.Substring(0, 4) == "PONG"))
            {
                // "PONG:-55" sets RSSI to -55; a PONG without a numeric second field only
                // refreshes LastDiscovery.
                LastDiscovery = DateTime.UtcNow;
                string[] sections = lineToHanle.Split(':');
                int rssi;
                if (sections.Length > 1 && int.TryParse(sections[1], out rssi))
                    RSSI = rssi;
                NeedRefresh = true;
            }
            else if ((lineToHanle.Length >= 5) && (lineToHanle.Substring(0, 2) == "ID"))
            {
                // Expected form ID:<fields>, with at least seven comma-separated fields: 0
                // reference, 1 MAC, 4 firmware version with its first character dropped, 5 RSSI, 6
                // name, and an optional 8 generation. "ID:R1,M1,a,b,v2.1,-60,Hall,c,3" gives
                // FWVersion 2.1, RSSI -60 and Generation 3. Too few fields, an empty field 4 or a
                // non-numeric RSSI leaves everything unchanged.
                string[] sections = lineToHanle.Split(':');
                if (sections.Length < 2)
                    return;
                string[] texts = sections[1].Split(',');
                int rssi;
                if (texts.Length < 7 || texts[4].Length < 1 || !int.TryParse(texts[5], out rssi))
                    return;
                Reference = texts[0];
                MAC = texts[1];
                FWVersion = texts[4].Substring(1);
                RSSI = rssi;
                Name = texts[6];
                if (texts.Length >= 9)
                {
                    switch (texts[8])
                    {
                        case "2":
                            Generation = 2;
                            break;
                        case "3":
                            Generation = 3;
                            break;
                    }
                }
                LastDiscovery = DateTime.UtcNow;
                Available = true;
                // Moves the manual handshake on to the INFO stage.
                ClientConnection.Send("INFO");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Send callback from the client. It formats and logs outgoing lines like rxLine does, with
        /// &lt; [Tx] in front and the MAC before PING lines, but parses nothing.
        /// </summary>
        private void txLine(byte[] l, bool asciiPrintable, bool encrypted)
        {
            string lineToHanle = "";
            string logString;
            if (!asciiPrintable)
            {

                StringBuilder hexidecimal = new StringBuilder(l.Length * 3);

                foreach (byte b in l)
                    hexidecimal.AppendFormat("{0:X2} ", b);

                lineToHanle = hexidecimal.ToString();
            }
            else
            {
                lineToHanle = UnicodeEncoding.ASCII.GetString(l);
            }
            logString = "< [Tx]";
            logString += encrypted ? "# " : "  ";
            logString += lineToHanle;
            if (pInsertLog != null)
            {
                if (logString.Contains("PING"))
                    pInsertLog.Execute(MAC + " - " + logString);
                else
                    pInsertLog.Execute(logString);
            }
        }


        /// <summary>
        /// Decodes two hex digits per byte, high digit first: "1A2B" gives 0x1A, 0x2B. An odd final
        /// digit is ignored, and a non-hex digit makes Byte.Parse throw.
        /// </summary>
        private byte[] getByteArrayFromHexString(string s)
        {
            byte[] b = new byte[s.Length / 2];
            char[] c = s.ToCharArray();
            int i = 0;
            while (i < b.Length)
            {
                b[i] = Byte.Parse(c[2 * i].ToString(), System.Globalization.NumberStyles.HexNumber);
                // Moves the high digit into the top nibble before the low digit is OR-ed in: 0x1
                // becomes 0x10, then 0x1A.
                b[i] <<= 4;
                b[i] |= Byte.Parse(c[2 * i + 1].ToString(), System.Globalization.NumberStyles.HexNumber);
                i += 1;
            }
            return (b);
        }

        /// <summary>
        /// Inverse of getByteArrayFromHexString: two upper-case hex digits per byte, with no
        /// separator.
        /// </summary>
        private string getHexStringFromByteArray(byte[] b)
        {
            StringBuilder s = new System.Text.StringBuilder();
            int i = 0;
            while (i < b.Length)
            {
                s.Append(b[i].ToString("X2"));
                i += 1;
            }
            return (s.ToString());
        }

        /// <summary>
        /// Reads Subfamily, Model and Shift Temperature back from the owning Device's configuration
        /// entries. It then sends DeviceInfo as hex, and the offset with a 0 appended, so "-3" goes
        /// out as -30. Any exception, such as one from a null client, is caught and ignored.
        /// </summary>
        public void DoPostTransferActions()
        {
            try
            {
                Subfamily = _Device.Tag.CfgParams[0].GetValue();
                Model = _Device.Tag.CfgParams[1].GetValue();
                ClientConnection.Send("CFG:DEVICEINFO," + getHexStringFromByteArray(DeviceInfo));
                Thread.Sleep(50);
                ShiftTemperature = _Device.Tag.CfgParams[2].GetValue();
                ClientConnection.Send("CFG:AMBTEMPOFFSET," + _Device.Tag.CfgParams[2].GetValue() + '0');
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        /// <summary>
        /// Accepts only parts of exactly 0x20000 (131072) and 0x1E800 (124928) bytes and otherwise
        /// returns silently. The two parts are joined into 256000 bytes and sent from start address
        /// 0x10000000 on a background worker. TransferringBinary is set before the worker starts
        /// and cleared in binaryXfer_WorkerCompleted.
        /// </summary>
        public void RUNFWTransfer(byte[] app0, byte[] app1)
        {

            if ((app0.Length != 0x20000)
            ||
            (app1.Length != 0x1E800))
                return;

            byte[] appBytes = new byte[app0.Length + app1.Length];

            System.Array.Copy(app0, 0, appBytes, 0, app0.Length);
            System.Array.Copy(app1, 0, appBytes, app0.Length, app1.Length);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork +=
                new DoWorkEventHandler(binaryXfer_DoWork);
            worker.ProgressChanged +=
                new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x10000000u, appBytes);
            TransferringBinary = true;
            worker.RunWorkerAsync(arg);
        }

        /// <summary>
        /// Single-image variant with no size check; the data is copied, so later changes by the
        /// caller do not reach the transfer.
        /// </summary>
        public void RUNFWTransfer(byte[] appRun)
        {

            byte[] appBytes = new byte[appRun.Length];

            System.Array.Copy(appRun, 0, appBytes, 0, appRun.Length);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork +=
                new DoWorkEventHandler(binaryXfer_DoWork);
            worker.ProgressChanged +=
                new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x10000000u, appBytes);
            TransferringBinary = true;
            worker.RunWorkerAsync(arg);
        }

        /// <summary>
        /// Same size rule and joining as the two-part RUNFWTransfer, sent from start address
        /// 0x20000000.
        /// </summary>
        public void CFGFWTransfer(byte[] app0, byte[] app1)
        {

            if ((app0.Length != 0x20000)
            ||
            (app1.Length != 0x1E800))
                return;

            byte[] appBytes = new byte[app0.Length + app1.Length];

            System.Array.Copy(app0, 0, appBytes, 0, app0.Length);
            System.Array.Copy(app1, 0, appBytes, app0.Length, app1.Length);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork +=
                new DoWorkEventHandler(binaryXfer_DoWork);
            worker.ProgressChanged +=
                new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x20000000u, appBytes);
            TransferringBinary = true;
            worker.RunWorkerAsync(arg);
        }

        /// <summary>
        /// Generation 2 sends through binaryXFER and generation 3 through PostXFER, both from
        /// 0x50000000; any other generation does nothing and leaves TransferringBinary unchanged.
        /// </summary>
        public void WLANFWTransfer(byte[] app0, int generation)
        {
            switch (generation)
            {
                case 2:
                    {
                        byte[] appBytes = new byte[app0.Length];
                        System.Array.Copy(app0, 0, appBytes, 0, app0.Length);
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork +=
                            new DoWorkEventHandler(binaryXfer_DoWork);
                        worker.ProgressChanged +=
                            new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
                        worker.RunWorkerCompleted +=
                            new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
                        worker.WorkerSupportsCancellation = false;
                        worker.WorkerReportsProgress = true;
                        Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x50000000u, appBytes);
                        TransferringBinary = true;
                        worker.RunWorkerAsync(arg);
                        break;
                    }
                case 3:
                    {
                        byte[] appBytes = new byte[app0.Length];
                        System.Array.Copy(app0, 0, appBytes, 0, app0.Length);
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork +=
                            new DoWorkEventHandler(postXfer_DoWork);
                        worker.ProgressChanged +=
                            new ProgressChangedEventHandler(postXfer_ProgressChanged);
                        worker.RunWorkerCompleted +=
                            new RunWorkerCompletedEventHandler(postXfer_WorkerCompleted);
                        worker.WorkerSupportsCancellation = false;
                        worker.WorkerReportsProgress = true;
                        Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x50000000u, appBytes);
                        TransferringBinary = true;
                        worker.RunWorkerAsync(arg);
                        break;
                    }
            }
        }



        /// <summary>
        /// Copies the image and sends it from 0x10000000, the same start address as RUNFWTransfer.
        /// </summary>
        public void APPFWTransfer(byte[] app0)
        {
            byte[] appBytes = new byte[app0.Length];
            System.Array.Copy(app0, 0, appBytes, 0, app0.Length);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork +=
                new DoWorkEventHandler(binaryXfer_DoWork);
            worker.ProgressChanged +=
                new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x10000000u, appBytes);
            TransferringBinary = true;
            worker.RunWorkerAsync(arg);
        }


        /// <summary>
        /// Single-image variant of CFGFWTransfer with no size check.
        /// </summary>
        public void CFGFWTransfer(byte[] app0)
        {
            byte[] appBytes = new byte[app0.Length];
            System.Array.Copy(app0, 0, appBytes, 0, app0.Length);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork +=
                new DoWorkEventHandler(binaryXfer_DoWork);
            worker.ProgressChanged +=
                new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x20000000u, appBytes);
            TransferringBinary = true;
            worker.RunWorkerAsync(arg);
        }

        /// <summary>
        /// Sends the caller's array itself, not a copy, from 0x60000000, or from 0x70000000 when
        /// isirSecGeneration is true; the array must stay unchanged until the worker completes.
        /// </summary>
        public void PICTransfer(byte[] data, bool isirSecGeneration = false)
        {
            byte[] appBytes = data;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork +=
                new DoWorkEventHandler(binaryXfer_DoWork);
            worker.ProgressChanged +=
                new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(binaryXfer_WorkerCompleted);
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            if (!isirSecGeneration)
            {
                Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x60000000u, appBytes);
                TransferringBinary = true;
                worker.RunWorkerAsync(arg);
            }
            else
            {
                Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x70000000u, appBytes);
                TransferringBinary = true;
                worker.RunWorkerAsync(arg);
            }
        }

        /// <summary>
        /// Transfers an RCF to the device. Used for rc2000
        /// </summary>
        /// <param name="rcfB64">RCF in Base64 format</param>
        /// <param name="rcfID">RCF Id</param>
        /// <param name="rcfVersion">RCF Version according to the original RCF Version</param>
        /// <param name="rcfCRC16">RCF CRC16 according to the original RCF CRC16</param>
        public void RCFTransfer(string rcfB64, int rcfID, int rcfVersion, int rcfCRC16)
        {

            // Invalid Base64 makes Convert.FromBase64String throw to the caller; any payload other
            // than exactly 16384 bytes is ignored.
            byte[] rcfData = Convert.FromBase64String(rcfB64);

            if (rcfData.Length == 16384)
            {
                // Layout of the 16640-byte buffer: byte 0 is 0x00; bytes 1 to 6 hold the id,
                // version and CRC16 high byte first; bytes 7 and 8 are 0x40, 0x00; bytes 9 to 15
                // stay 0xFF; the payload fills 0x10 to 0x400F; and the last 240 bytes stay 0xFF.
                byte[] rcfTransmitData = new byte[16384 + 256];

                // Filling all with 0xFF due too rc2000 erases in 256 bytes chunks
                GCHandle pinnedMemoryData = default(GCHandle);
                try
                {
                    // Pinning the memory allows us to do a fast memset using the pointer
                    pinnedMemoryData = GCHandle.Alloc(
                        rcfTransmitData,
                        GCHandleType.Pinned);

                    // The address is valid only while the handle stays pinned, so the fill runs
                    // before Free.
                    IntPtr pointerData = pinnedMemoryData.AddrOfPinnedObject();

                    // Fast Memset 0xFF
                    _memset(pointerData, 0xFF, rcfTransmitData.Length);

                    if (pinnedMemoryData.IsAllocated)
                        pinnedMemoryData.Free();
                }
                catch
                {
                    // Whatever threw, the handle is freed and the buffer is filled byte by byte,
                    // so it ends up all 0xFF either way.
                    if (pinnedMemoryData.IsAllocated)
                        pinnedMemoryData.Free();

                    // If we are not allowed to access to the memory pointer, then let's use the standard secure code to fill with 0xff
                    int i = 0;
                    while (i < rcfTransmitData.Length)
                        rcfTransmitData[i++] = 0xff;
                }

                // Let's put the data in the correct part
                Array.Copy(rcfData, 0, rcfTransmitData, 0x10, rcfData.Length);

                // Signature as a command for transfer
                rcfTransmitData[0] = 0x00;

                // RCF Info
                rcfTransmitData[1] = (byte)(rcfID >> 8);
                rcfTransmitData[2] = (byte)(rcfID & 0xff);
                // As with the id, rcfID 0x1234 giving 0x12 and 0x34, the version and CRC16 are
                // stored high byte first, and only the low 16 bits of each value are kept.
                rcfTransmitData[3] = (byte)(rcfVersion >> 8);
                rcfTransmitData[4] = (byte)(rcfVersion & 0xff);
                rcfTransmitData[5] = (byte)(rcfCRC16 >> 8);
                rcfTransmitData[6] = (byte)(rcfCRC16 & 0xff);

                // Because when we send an eeprom area command the mode will be 0x4000, let's send this command to recover the mode to normal
                rcfTransmitData[7] = 0x40;
                rcfTransmitData[8] = 0x00;

                // Transfer to device

                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(binaryXfer_DoWork);
                worker.ProgressChanged += new ProgressChangedEventHandler(binaryXfer_ProgressChanged);
                // The RCF completion handler runs DoPostTransferActions before clearing
                // TransferringBinary; the start address below is 0x30000000.
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(binaryXferRCF_WorkerCompleted);
                worker.WorkerSupportsCancellation = false;
                worker.WorkerReportsProgress = true;
                Tuple<uint, byte[]> arg = new Tuple<uint, byte[]>(0x30000000u, rcfTransmitData);
                TransferringBinary = true;
                worker.RunWorkerAsync(arg);
            }
        }

        /// <summary>
        /// Will transfer the value to a RAM signal (No eeprom)
        /// </summary>
        /// <param name="signal"></param>
        /// <param name="value"></param>
        public void SetSignalValue(string signal, string value)
        {
            // Connects first when there is no client, then sends SET,1:<signal>,<value>, for
            // example SET,1:MODE,3. A failed send closes and drops the client so the next call
            // reconnects; if connecting fails, the value is not sent and no error is reported.
            if (ClientConnection == null)
                Connect();
            if ((ClientConnection != null) && ClientConnection.connected())
            {
                if (!ClientConnection.Send("SET,1:" + signal + "," + value))
                {
                    ClientConnection.disconnect();
                    ClientConnection = null;
                }
            }
        }

        /// <summary>
        /// Sends LEARNSTART only over an existing client and never connects; a failed send drops
        /// the client.
        /// </summary>
        public void SetAutoLearnMode()
        {

            if (ClientConnection != null)
            {
                if (!ClientConnection.Send("LEARNSTART"))
                {
                    ClientConnection.disconnect();
                    ClientConnection = null;
                }
            }
        }

        /// <summary>
        /// Counterpart of SetAutoLearnMode that sends LEARNSTOP.
        /// </summary>
        public void StopAutoLearnMode()
        {

            if (ClientConnection != null)
            {
                if (!ClientConnection.Send("LEARNSTOP"))
                {
                    ClientConnection.disconnect();
                    ClientConnection = null;
                }
            }
        }

        /// <summary>
        /// Only Subfamily has an effect. The Model entry's allowed values become the sorted model
        /// names of the subfamily with that name in the current family's catalogue, and its
        /// editor's combo items are replaced when an editor is attached. Nothing is sent to the
        /// device, and a family missing from the catalogue leaves the choices as they were.
        /// </summary>
        public void SetCfgValue(string cfgParamName, string value)
        {
            switch (cfgParamName)
            {
                case "Subfamily":
                    if (!GlobalVariables.CatalogueMap.Keys.Contains(IdFamily))
                        break;
                    List<string> comboitems = new List<string>();
                    foreach (Subfamily s in GlobalVariables.CatalogueMap[IdFamily].family.subfamilies)
                    {
                        if (s.name == value)
                            foreach (Model m in s.models)
                            {
                                comboitems.Add(m.name);
                            }
                    }
                    CfgParams[1].AllowedValues = comboitems.OrderBy(x => x).ToList();
                    if (CfgParams[1].DCP != null)
                        ((DeviceConfigEnumeratedParameter)CfgParams[1].DCP).ComboItems = new System.Collections.ObjectModel.ObservableCollection<string>(comboitems);
                    break;
                case "Model":
                    if (pInsertLog != null)
                    {
                    }
                    break;
                case "Shift Temperature":
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on the worker thread and reports the login result as the UserState of a 100 percent
        /// progress report; with no client, the call throws and the worker ends with that error.
        /// </summary>
        private void Login_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (sender as BackgroundWorker);
            uint password = (uint)e.Argument;
            bool success = ClientConnection.Login(password);
            worker.ReportProgress(100, success);
        }

        /// <summary>
        /// Matches the emitted memset: destination address, fill byte, byte count.
        /// </summary>
        private delegate void MemorySetter(IntPtr array, byte value, int count);

        /// <summary>
        /// Starts the login on a background worker and returns at once, without waiting for the
        /// result.
        /// </summary>
        public void Login(uint password)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = false;
            worker.DoWork += Login_DoWork;
            worker.RunWorkerAsync(password);
        }

    }
}
