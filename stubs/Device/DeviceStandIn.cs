// Device stand-in: plays one air-conditioning or IR gateway unit on this machine, so the tool can be
// tried and tested without hardware. It answers what src/SyvavioClient.cs and src/SYVAVIODiscovery.cs send
// (discovery on UDP, text lines on TCP, PIN login and encrypted session, binary transfer and dump,
// IR learning, the WLAN firmware upload). It is not the unit's firmware: every answer is computed
// from the identity it is given, its signal table, its configuration and its memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// The unit's identity and where it listens; each field can be set by a name=value argument.
    /// </summary>
    public class UnitSettings
    {
        public int Port = 3310;
        public IPAddress ListenAddress = IPAddress.Any;
        public bool Discovery = true;
        public string Reference = "AC-WMP-1";
        public string MAC = "A1B2C3D4E5F6";
        public string IP = "127.0.0.1";
        public string Name = "StandIn";
        public string RunVersion = "1.0.0";
        public string CfgVersion = "1.0.0";
        public string WlanVersion = "1.0.0";
        public string AppVersion = "1.0.0";
        public int Generation = 2;
        public int Family = 1280;
        public string PicVersion = "3.2";
        public string DeviceInfo = "00010001";
        public uint Pin = 1234;
        public int Rssi = -50;
        public string PulseFile = null;

        public static UnitSettings Parse(string[] args)
        {
            UnitSettings s = new UnitSettings();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq < 1)
                    throw new ArgumentException("Arguments are name=value: " + arg);
                string value = arg.Substring(eq + 1);
                switch (arg.Substring(0, eq).ToLowerInvariant())
                {
                    case "port": s.Port = int.Parse(value); break;
                    case "ref": s.Reference = value; break;
                    case "mac": s.MAC = value; break;
                    case "ip": s.IP = value; break;
                    case "name": s.Name = value; break;
                    case "run": s.RunVersion = value; break;
                    case "cfg": s.CfgVersion = value; break;
                    case "wlan": s.WlanVersion = value; break;
                    case "app": s.AppVersion = value; break;
                    case "generation": s.Generation = int.Parse(value); break;
                    case "family": s.Family = int.Parse(value); break;
                    case "pic": s.PicVersion = value; break;
                    case "deviceinfo": s.DeviceInfo = value; break;
                    case "pin": s.Pin = uint.Parse(value); break;
                    case "rssi": s.Rssi = int.Parse(value); break;
                    case "pulse": s.PulseFile = value; break;
                    default: throw new ArgumentException("Unknown argument: " + arg);
                }
            }
            return s;
        }
    }

    /// <summary>
    /// One live signal: enumerated (Values), scalar (Min..Max) or plain text.
    /// </summary>
    public class Signal
    {
        public string Name;
        public string[] Values;
        public int Min, Max;
        public string Value;
        public bool ReadOnly;

        public string Limits
        {
            get
            {
                if (Values != null)
                    return "[" + string.Join(",", Values) + "]";
                return Min < Max ? "[" + Min + "," + Max + "]" : null;
            }
        }

        public bool Accepts(string v)
        {
            int n;
            if (ReadOnly)
                return false;
            if (Values != null)
                return Array.IndexOf(Values, v) >= 0;
            return int.TryParse(v, out n) && n >= Min && n <= Max;
        }
    }

    /// <summary>
    /// The unit: its state, shared by every connection, and the listeners.
    /// </summary>
    public class Unit
    {
        public readonly UnitSettings Settings;
        public readonly object Sync = new object();
        public readonly List<Signal> Signals = new List<Signal>
        {
            new Signal { Name = "ONOFF", Values = new[] { "OFF", "ON" }, Value = "OFF" },
            new Signal { Name = "MODE", Values = new[] { "AUTO", "HEAT", "DRY", "FAN", "COOL" }, Value = "AUTO" },
            new Signal { Name = "FANSP", Values = new[] { "AUTO", "1", "2", "3", "4" }, Value = "AUTO" },
            new Signal { Name = "VANEUD", Values = new[] { "AUTO", "1", "2", "3", "4", "SWING" }, Value = "AUTO" },
            new Signal { Name = "VANELR", Values = new[] { "AUTO", "1", "2", "3", "4", "5", "SWING" }, Value = "AUTO" },
            new Signal { Name = "SETPTEMP", Min = 160, Max = 300, Value = "220" },
            new Signal { Name = "AMBTEMP", Value = "235", ReadOnly = true },
            new Signal { Name = "ERRCODE", Value = "0", ReadOnly = true },
            new Signal { Name = "ERRSTATUS", Value = "OK", ReadOnly = true }
        };
        public string DeviceInfo;
        public int TemperatureOffset;

        private readonly Dictionary<uint, byte[]> memory = new Dictionary<uint, byte[]>();
        private const int PAGE = 4096;
        private TcpListener listener;
        private UdpClient discovery;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public Unit(UnitSettings settings)
        {
            Settings = settings;
            DeviceInfo = settings.DeviceInfo;
        }

        public static void Main(string[] args)
        {
            Unit unit = new Unit(UnitSettings.Parse(args));
            unit.Start();
            Console.WriteLine("Device stand-in {0} ({1}) on TCP port {2}", unit.Settings.Name, unit.Settings.MAC, unit.Settings.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on TCP, and answers discovery on UDP 3310 when enabled and the port is free.
        /// </summary>
        public void Start()
        {
            listener = new TcpListener(Settings.ListenAddress, Settings.Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            if (!Settings.Discovery)
                return;
            try
            {
                discovery = new UdpClient(3310);
                new Thread(AnswerDiscovery) { IsBackground = true }.Start();
            }
            catch (SocketException e)
            {
                Console.WriteLine("No discovery: UDP 3310 is taken ({0})", e.Message);
            }
        }

        /// <summary>
        /// Like a unit switched off: the listeners and every open connection are closed.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            if (discovery != null)
                discovery.Close();
            lock (clients)
                clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    Session session = new Session(this, client);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void AnswerDiscovery()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = discovery.Receive(ref from);
                    if (Encoding.ASCII.GetString(request) != "DISCOVER\r\n")
                        continue;
                    byte[] reply = Encoding.ASCII.GetBytes("DISCOVER:" + Identity() + "\r\n");
                    discovery.Send(reply, reply.Length, from);
                }
            }
            catch (Exception)
            {
                // The socket was closed.
            }
        }

        /// <summary>
        /// The fields shared by the ID and DISCOVER replies.
        /// </summary>
        public string Identity()
        {
            return string.Join(",", Settings.Reference, Settings.MAC, Settings.IP, "0", "V" + Settings.RunVersion,
                Settings.Rssi.ToString(), Settings.Name, "0", Settings.Generation.ToString());
        }

        /// <summary>
        /// The PIC version as the HASH reply gives it: major in the high byte, minor in the low one.
        /// </summary>
        public int PicVersion()
        {
            string[] parts = Settings.PicVersion.Split('.');
            return (int.Parse(parts[0]) << 8) | int.Parse(parts[1]);
        }

        public byte ReadByte(uint address)
        {
            byte[] page;
            lock (Sync)
            {
                return memory.TryGetValue(address / PAGE, out page) ? page[address % PAGE] : (byte)0xFF;
            }
        }

        public void WriteByte(uint address, byte value)
        {
            byte[] page;
            lock (Sync)
            {
                if (!memory.TryGetValue(address / PAGE, out page))
                {
                    page = new byte[PAGE];
                    for (int i = 0; i < PAGE; i++)
                        page[i] = 0xFF;
                    memory[address / PAGE] = page;
                }
                page[address % PAGE] = value;
            }
        }

        /// <summary>
        /// CRC16 with the reflected polynomial 0xA001, starting at 0xFFFF.
        /// </summary>
        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
            }
            return crc;
        }

        public static int ParseHex(string s)
        {
            return int.Parse(s, NumberStyles.HexNumber);
        }
    }
}
