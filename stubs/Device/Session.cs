// Part of the device stand-in (see DeviceStandIn.cs): one TCP connection to the unit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// Reads the tool's lines, answers them, and after a PIN login encrypts both ways.
    /// </summary>
    public class Session
    {
        private static readonly byte[] LoginTail = { 0xAB, 0xCD, 0xEF, 0x55, 0xAA, 0xFE, 0xDC, 0xBA };
        private static readonly byte[] M0Tail = { 0xFE, 0xA5, 0x1B, 0x1E, 0x01, 0x23, 0x45, 0x67 };
        private static readonly byte[] M1Tail = { 0x5A, 0xFE, 0xB0, 0xA7, 0xBE, 0xA1, 0xAF, 0xEA };
        private static readonly byte[] Special = { 0x00, 0x0D, 0x0A, 0xFE };
        private static readonly byte[] Codes = { 0x30, 0x31, 0x32, 0xFE };
        private const uint WLAN_ADDRESS = 0x50000000;
        private const uint RCF_ADDRESS = 0x30000000;

        private readonly Unit unit;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object writeLock = new object();
        private byte[] k, r, c, sk, ivToTool, ivFromTool;
        private bool encrypted;
        private int learnTicket;

        public Session(Unit unit, TcpClient client)
        {
            this.unit = unit;
            this.client = client;
            stream = client.GetStream();
        }

        /// <summary>
        /// Lines end with 0x0A; 0x0D is dropped and empty lines are ignored.
        /// </summary>
        public void Run()
        {
            List<byte> line = new List<byte>();
            try
            {
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b == 0x0D)
                        continue;
                    if (b != 0x0A)
                    {
                        line.Add((byte)b);
                        continue;
                    }
                    if (line.Count > 0)
                        Receive(Unescape(line.ToArray()));
                    line.Clear();
                }
            }
            catch (IOException)
            {
            }
            client.Close();
        }

        /// <summary>
        /// In a session a line of 16 bytes or more is "NNNN~" + the escaped command, encrypted;
        /// a shorter one is taken as plain, as the tool does.
        /// </summary>
        private void Receive(byte[] data)
        {
            try
            {
                if (encrypted && data.Length >= 16)
                {
                    byte[] plain = Cbc(data, ivFromTool, false);
                    int length = int.Parse(Encoding.ASCII.GetString(plain, 0, 4));
                    byte[] body = new byte[length];
                    Array.Copy(plain, 5, body, 0, length);
                    data = Unescape(body);
                }
                Handle(Encoding.ASCII.GetString(data).TrimEnd('\n'));
            }
            catch (Exception)
            {
                Reply("ERR");
            }
        }

        private void Handle(string command)
        {
            int colon = command.IndexOf(':');
            string name = colon < 0 ? command : command.Substring(0, colon);
            string arg = colon < 0 ? "" : command.Substring(colon + 1);
            switch (name)
            {
                case "ID": Reply("ID:" + unit.Identity()); break;
                case "INFO": Info(); break;
                case "LIMITS":
                    foreach (Signal s in Select(arg))
                        if (s.Limits != null)
                            Reply("LIMITS:" + s.Name + "," + s.Limits);
                    break;
                case "GET,1":
                    foreach (Signal s in Select(arg))
                        Reply("CHN,1:" + s.Name + "," + s.Value);
                    break;
                case "SET,1": Set(arg); break;
                case "CFG": Config(arg); break;
                case "PING": Reply("PONG:" + unit.Settings.Rssi); break;
                case "LOGIN": Login(arg); break;
                case "M1": M1(arg); break;
                case "LOGOUT": encrypted = false; break;
                case "LEARNSTART": Learn(); break;
                case "LEARNSTOP":
                    Interlocked.Increment(ref learnTicket);
                    Reply("ACK");
                    break;
                case "WLANWEBSERVER": Reply("WLANWEBSERVER:STARTED," + (StartUpload() ? "OK" : "ERR")); break;
                case "BINXFER": Transfer(arg); break;
                case "BINDUMP": Dump(arg); break;
                default: Reply("ERR"); break;
            }
        }

        private List<Signal> Select(string name)
        {
            return unit.Signals.FindAll(s => name == "*" || s.Name == name);
        }

        /// <summary>
        /// HASH comes last. An IR WiFi unit adds the RCF it holds (id and version from the RCF
        /// area, 0xFFFF when none was sent) and its model id.
        /// </summary>
        private void Info()
        {
            UnitSettings s = unit.Settings;
            Reply("INFO:RUNVERSION," + s.RunVersion);
            Reply("INFO:CFGVERSION," + s.CfgVersion);
            Reply("INFO:WLANVERSION," + s.WlanVersion);
            Reply("INFO:APPVERSION," + s.AppVersion);
            Reply("INFO:DEVICEINFO," + unit.DeviceInfo);
            string hash = s.Family.ToString("X") + ":" + unit.PicVersion().ToString("X");
            if (s.Family == 8192)
            {
                int rcf = (unit.ReadByte(RCF_ADDRESS + 1) << 8) | unit.ReadByte(RCF_ADDRESS + 2);
                int version = (unit.ReadByte(RCF_ADDRESS + 3) << 8) | unit.ReadByte(RCF_ADDRESS + 4);
                hash += ":" + rcf.ToString("X") + ":" + unit.DeviceInfo.Substring(4, 4) + ":" + version.ToString("X");
            }
            Reply("INFO:HASH," + hash);
        }

        private void Set(string arg)
        {
            int comma = arg.IndexOf(',');
            Signal signal = comma < 0 ? null : unit.Signals.Find(s => s.Name == arg.Substring(0, comma));
            string value = comma < 0 ? null : arg.Substring(comma + 1);
            lock (unit.Sync)
            {
                if (signal == null || !signal.Accepts(value))
                {
                    Reply("ERR");
                    return;
                }
                signal.Value = value;
            }
            Reply("CHN,1:" + signal.Name + "," + value);
        }

        /// <summary>
        /// "*" reads the configuration; NAME,value stores it and answers what is now stored.
        /// </summary>
        private void Config(string arg)
        {
            string[] parts = arg.Split(',');
            lock (unit.Sync)
            {
                if (parts[0] == "DEVICEINFO" && parts.Length == 2 && parts[1].Length % 2 == 0)
                {
                    for (int i = 0; i < parts[1].Length; i += 2)
                        Unit.ParseHex(parts[1].Substring(i, 2));
                    unit.DeviceInfo = parts[1].ToUpperInvariant();
                }
                else if (parts[0] == "AMBTEMPOFFSET" && parts.Length == 2)
                    unit.TemperatureOffset = int.Parse(parts[1]);
                else if (parts[0] != "*")
                {
                    Reply("ERR");
                    return;
                }
            }
            if (parts[0] != "AMBTEMPOFFSET")
                Reply("CFG:DEVICEINFO," + unit.DeviceInfo);
            if (parts[0] != "DEVICEINFO")
                Reply("CFG:AMBTEMPOFFSET," + unit.TemperatureOffset);
        }

        /// <summary>
        /// K is the MD5 of the PIN in BCD, 0xAA, the MAC lowest byte first, 0x55 and the BCD again.
        /// </summary>
        private void Login(string arg)
        {
            uint code = 0;
            uint pin = unit.Settings.Pin;
            int shift = 0;
            do
            {
                code |= (pin % 10) << shift;
                shift += 4;
                pin = pin / 10;
            }
            while (pin > 0);
            ulong mac = ulong.Parse(unit.Settings.MAC, System.Globalization.NumberStyles.HexNumber);
            byte[] block = new byte[16];
            for (int i = 0; i < 4; i++)
            {
                block[i] = (byte)(code >> (24 - 8 * i));
                block[12 + i] = block[i];
            }
            block[4] = 0xAA;
            for (int i = 0; i < 6; i++)
                block[5 + i] = (byte)(mac >> (8 * i));
            block[11] = 0x55;
            k = Md5(block);

            byte[] m = Ecb(FromHex(arg), false);
            if (!HasTail(m, LoginTail))
            {
                k = null;
                Reply("ERR");
                return;
            }
            r = new byte[8];
            Array.Copy(m, r, 8);
            c = new byte[8];
            RandomNumberGenerator.Create().GetBytes(c);
            Reply("M0:" + ToHex(Ecb(Join(c, M0Tail), true)));
        }

        /// <summary>
        /// OK is sent plain; from then on SK = c + s, and each direction has its own IV.
        /// </summary>
        private void M1(string arg)
        {
            byte[] m = k == null ? null : Ecb(FromHex(arg), false);
            if (m == null || !HasTail(m, M1Tail))
            {
                Reply("ERR");
                return;
            }
            byte[] s = new byte[8];
            Array.Copy(m, s, 8);
            Reply("OK");
            lock (writeLock)
            {
                sk = Join(c, s);
                ivToTool = Md5(r);
                byte[] r1 = new byte[8];
                for (int i = 0; i < 8; i++)
                    r1[i] = (byte)(r[i] + 1);
                ivFromTool = Md5(r1);
                encrypted = true;
            }
        }

        /// <summary>
        /// ACK now; a second later the pulse from the settings' file, or LRN:ERR without one,
        /// unless LEARNSTOP came first.
        /// </summary>
        private void Learn()
        {
            int ticket = Interlocked.Increment(ref learnTicket);
            Reply("ACK");
            new Thread(() =>
            {
                Thread.Sleep(1000);
                if (ticket != Volatile.Read(ref learnTicket))
                    return;
                string file = unit.Settings.PulseFile;
                if (file != null && File.Exists(file))
                    Reply("LRN:OK:" + File.ReadAllText(file).Trim());
                else
                    Reply("LRN:ERR");
            }) { IsBackground = true }.Start();
        }

        private void Transfer(string arg)
        {
            string[] parts = arg.Split(':');
            uint address = (uint)Unit.ParseHex(parts[0]);
            byte[] data = Convert.FromBase64String(parts[1]);
            if (data.Length > 512)
            {
                Reply("ERR");
                return;
            }
            for (int i = 0; i < data.Length; i++)
                unit.WriteByte(address + (uint)i, data[i]);
            Reply("ACK:" + Unit.Crc16(data).ToString("X4"));
        }

        private void Dump(string arg)
        {
            string[] parts = arg.Split(':');
            uint address = (uint)Unit.ParseHex(parts[0]);
            int size = int.Parse(parts[1]);
            if (size < 1 || size > 512)
            {
                Reply("ERR");
                return;
            }
            byte[] data = new byte[size];
            for (int i = 0; i < size; i++)
                data[i] = unit.ReadByte(address + (uint)i);
            Reply("DAT:" + Unit.Crc16(data).ToString("X4") + ":" + Convert.ToBase64String(data));
        }

        /// <summary>
        /// Takes one HTTP POST to /upload_file on port 80 and keeps the image in the WLAN area.
        /// </summary>
        private bool StartUpload()
        {
            TcpListener web = new TcpListener(unit.Settings.ListenAddress, 80);
            try
            {
                web.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            new Thread(() =>
            {
                try
                {
                    using (TcpClient http = web.AcceptTcpClient())
                    {
                        NetworkStream s = http.GetStream();
                        StringBuilder headers = new StringBuilder();
                        while (!headers.ToString().EndsWith("\r\n\r\n"))
                        {
                            int h = s.ReadByte();
                            if (h < 0)
                                return;
                            headers.Append((char)h);
                        }
                        string head = headers.ToString();
                        int at = head.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
                        if (!head.StartsWith("POST /upload_file ") || at < 0)
                        {
                            Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
                            return;
                        }
                        if (head.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
                            Write(s, "HTTP/1.1 100 Continue\r\n\r\n");
                        int length = int.Parse(head.Substring(at + 15, head.IndexOf('\r', at) - at - 15).Trim());
                        for (int i = 0; i < length; i++)
                            unit.WriteByte(WLAN_ADDRESS + (uint)i, (byte)s.ReadByte());
                        Write(s, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    }
                }
                finally
                {
                    web.Stop();
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        private static void Write(Stream s, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// In a session the reply is "NNNN~" + text + CR LF, zero-padded and encrypted.
        /// </summary>
        private void Reply(string text)
        {
            lock (writeLock)
            {
                byte[] payload;
                if (encrypted)
                {
                    byte[] plain = Encoding.ASCII.GetBytes(string.Format("{0:0000}~{1}\r\n", text.Length + 2, text));
                    payload = new byte[(plain.Length + 15) / 16 * 16];
                    Array.Copy(plain, payload, plain.Length);
                    payload = Cbc(payload, ivToTool, true);
                }
                else
                    payload = Encoding.ASCII.GetBytes(text);
                byte[] line = Escape(payload);
                try
                {
                    stream.Write(line, 0, line.Length);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// 0x00, 0x0D, 0x0A and 0xFE become 0xFE followed by 0x30, 0x31, 0x32 and 0xFE; the line
        /// ends with 0x0A.
        /// </summary>
        private static byte[] Escape(byte[] data)
        {
            List<byte> line = new List<byte>();
            foreach (byte b in data)
            {
                int i = Array.IndexOf(Special, b);
                if (i >= 0)
                    line.Add(0xFE);
                line.Add(i < 0 ? b : Codes[i]);
            }
            line.Add(0x0A);
            return line.ToArray();
        }

        private static byte[] Unescape(byte[] data)
        {
            List<byte> result = new List<byte>();
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != 0xFE || i + 1 == data.Length)
                {
                    result.Add(data[i]);
                    continue;
                }
                int j = Array.IndexOf(Codes, data[++i]);
                result.Add(j < 0 ? data[i] : Special[j]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// AES-128-CBC with SK under iv, then iv advances: iv[0] += 1, iv = MD5(iv).
        /// </summary>
        private byte[] Cbc(byte[] data, byte[] iv, bool encrypt)
        {
            byte[] result;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = sk;
                aes.IV = (byte[])iv.Clone();
                ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                result = t.TransformFinalBlock(data, 0, data.Length);
            }
            iv[0]++;
            Array.Copy(Md5(iv), iv, 16);
            return result;
        }

        private byte[] Ecb(byte[] data, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = k;
                ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                return t.TransformFinalBlock(data, 0, 16);
            }
        }

        private static byte[] Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        private static bool HasTail(byte[] block, byte[] tail)
        {
            for (int i = 0; i < 8; i++)
                if (block[8 + i] != tail[i])
                    return false;
            return true;
        }

        private static byte[] Join(byte[] a, byte[] b)
        {
            byte[] result = new byte[a.Length + b.Length];
            Array.Copy(a, result, a.Length);
            Array.Copy(b, 0, result, a.Length, b.Length);
            return result;
        }

        private static byte[] FromHex(string hex)
        {
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = (byte)Unit.ParseHex(hex.Substring(2 * i, 2));
            return result;
        }

        private static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
