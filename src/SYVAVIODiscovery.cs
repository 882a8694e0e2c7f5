/*
 * Finds devices on the local IPv4 networks over UDP port 3310. startDiscovery opens a
 * broadcast-enabled client, begins an asynchronous receive loop, and runs a BackgroundWorker that
 * broadcasts a DISCOVER probe to each interface's directed broadcast address. Replies made of
 * "DISCOVER:" plus comma-separated fields are parsed into Device objects and raised through the
 * Discovered event. Entries typed into the manual-add dialog are raised through the same event.
 * The receive loop and the worker share udpListener, which startDiscovery replaces on each call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

using System.Linq;
using System.Net.Sockets;
using System.Text;

using System.Timers;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;


namespace TALTEVAN
{
    public class DiscoveredDeviceEventArgs : EventArgs {
        
            public Device Device { get; set; }
        
    }

    public delegate void DiscoveredDeviceHandler(object sender, DiscoveredDeviceEventArgs e);

    public class SYVAVIODiscovery
    {

        private UdpClient udpListener;
        List<string> pIP;
        public bool isRunning;
       
        private BackgroundWorker bgTimer = null;

        public SYVAVIODiscovery() {
            // Binds the port as soon as the object is built; startDiscovery closes and rebinds it.
            udpListener = new UdpClient(3310);
        }

        public void startDiscovery(TimeSpan interval) {
            if (udpListener != null)
                udpListener.Close();
            udpListener = new UdpClient(3310);
            udpListener.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, false);
            udpListener.EnableBroadcast = true;
            isRunning = true;
            // The receive loop and the worker start only when no worker exists; stopDiscovery
            // clears bgTimer so the next start creates them again.
            if (bgTimer == null)
            {
                udpListener.BeginReceive(new AsyncCallback(ReceiveCallbackUDP), null);
                bgTimer = new BackgroundWorker();
                bgTimer.WorkerReportsProgress = true;
                bgTimer.WorkerSupportsCancellation = true;
                bgTimer.DoWork += new DoWorkEventHandler(bgTimer_DoWork);
                bgTimer.ProgressChanged += new ProgressChangedEventHandler(bgTimer_ProgressChanged);
                bgTimer.RunWorkerAsync(interval);
            }
        }

        public void stopDiscovery()
        {
            if (bgTimer != null)
            {
                // Only requests cancellation and drops the reference; the UDP client stays open
                // and its receive loop keeps running.
                bgTimer.CancelAsync();
                bgTimer = null;
            }
            isRunning = false;
        }

        public void AddDeviceManually()
        {
            frmAddDevice dlg = new frmAddDevice();
            dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            dlg.ShowInTaskbar = false;
            dlg.ShowDialog();
            // A null or empty address adds nothing; otherwise a device flagged IsManual and not
            // Available is raised through Discovered on the calling thread.
            if (dlg.ip != "" && dlg.ip != null)
            {
                // create the "manual entry" device
                AddNewDevice(new Device
                {
                    Name = "",
                    Reference = "",
                    MAC = "",
                    IP = dlg.ip,
                    RSSI = 0,
                    FWVersion = "",
                    Available = false,
                    LastDiscovery = DateTime.UtcNow.AddHours(-1),
                    IsManual = true,
                    Generation = 1
                });
              
           }
            

        }

        public void LoadSavedPulse()
        {
            frmLoadPulse dlg = new frmLoadPulse();
            dlg.ShowDialog();
        }

        private void bgTimer_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker) sender;
            
            {
                // Sends one probe, sleeps for the interval and returns, which ends the worker;
                // cancellation is not checked.
                TimeSpan interval = (TimeSpan) e.Argument;

                discover();
                Thread.Sleep(interval);

            }
        }

        private void bgTimer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }



        public event DiscoveredDeviceHandler Discovered;

        public void AddNewDevice(Device d)
        {
            // For network replies this runs on the thread executing the receive callback, which is
            // not necessarily the UI thread.
            if (Discovered != null)
                Discovered(this, new DiscoveredDeviceEventArgs { Device = d });
        }

        private void parseMessage(string msg, IPAddress src) {
            if (msg.StartsWith("DISCOVER")) {
                                
                // Requires at least nine characters; the caller filters out the exact bare probe
                // before this point.
                if (msg[8] == ':') {
                    int generationInt = 1;
                    string line = msg.Substring(9);
                    line = line.Trim();
                    Debug.Print("Discovered: " + line + " From: " + src.ToString());
                    char[] sep = { ',' };
                    string[] param = line.Split(sep);
                    
                    // Fields up to index 6 are read below, so a reply needs seven fields to yield
                    // a device; shorter ones throw, and ReceiveCallbackUDP's catch absorbs the
                    // exception.
                    if(param.Length < 4)
                        return;
                   // Generation defaults to 1; only a ninth field of "2" or "3" changes it.
                   if (param.Length >= 9)
                    {
                        switch(param[8])
                        {
                            case "2": //wmp
                                generationInt = 2;
                                break;
                             case "3": //wmp
                                generationInt = 3;
                                break;
                        }
                    }

                    Device d = new Device
                    {
                        Name = param[6],
                        Reference = param[0],
                        MAC = param[1],
                        IP = param[2],
                        RSSI = int.Parse(param[5]),
                        FWVersion = param[4].Substring(1), //remove V
                        DeviceType = DeviceObjectModel.DeviceTypes.DT_UNKNOWN,
                        Available = true,
                        LastDiscovery = DateTime.UtcNow,
                        Generation = Convert.ToInt32(generationInt)
                    };
                    AddNewDevice(d);
                }

            }
        }

        private void ReceiveCallbackUDP(IAsyncResult ar) {
           
            try 
            {
                IPEndPoint e = new IPEndPoint(IPAddress.Any, 3310);
                // EndReceive fills e with the sender's endpoint.
                Byte[] receiveBytes = udpListener.EndReceive(ar, ref e);
                string receiveString = Encoding.ASCII.GetString(receiveBytes);
                // Receive is rearmed before parsing, so a reply that fails to parse does not stop
                // the loop; if EndReceive itself throws, the catch ends the loop.
                udpListener.BeginReceive(new AsyncCallback(ReceiveCallbackUDP), new object());

                // A bare probe, like the one Send broadcasts to this same port, carries no device
                // data.
                if (receiveString == "DISCOVER\r\n") {
                    return;
                }
                parseMessage(receiveString, e.Address);
            }
            catch (Exception) {}
        }

        private void Send(string msg) {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                foreach (UnicastIPAddressInformation IpInformation in adapter.GetIPProperties().UnicastAddresses) { 
                try {
                    if (IpInformation.Address.AddressFamily == AddressFamily.InterNetwork) {
                        IPAddress ip = IpInformation.Address;
                        IPAddress mask = IpInformation.IPv4Mask;
                        byte[] mask_invert = new byte[4] { 0, 0, 0, 0 };
                        byte[] re = new byte[4] { 0, 0, 0, 0 };

                        for (int i = 0; i < 4; i++) {
                            mask_invert[i] = (byte)~mask.GetAddressBytes().ElementAt(i);
                            re[i] = (byte)(ip.GetAddressBytes().ElementAt(i) | mask_invert[i]);
                        }

                        IPAddress newip = new IPAddress(re);
                        IPEndPoint ep = new IPEndPoint(newip, 3310);
                        Byte[] sendBytes = Encoding.ASCII.GetBytes(msg);
                        // Each address is tried separately; a failure on one is caught, and the
                        // others still get the probe.
                        udpListener.Send(sendBytes, sendBytes.Length, ep);
                    }
                }
                catch (Exception) { }
                }
            }
        }

        private void discover() {
            Send("DISCOVER\r\n");
        }

        

    }
}
