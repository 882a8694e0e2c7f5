/*
 * Client for a networked device that talks in newline-terminated ASCII command lines over TCP. It
 * also runs a challenge–response login that, once it succeeds, switches all traffic to an AES-CBC
 * framed form. A BackgroundWorker reads lines, unescapes them and, when a session is valid,
 * decrypts and splits them. It then hands each message to pRxTask_ProgressChanged. That handler
 * advances the login, binary-transfer, dump and WLAN state fields. The public methods Login,
 * binaryXFER, binaryDump and PostXFER send a command and then sleep-poll those same state fields
 * until the handler moves them or a timeout expires. Outgoing bytes pass through _send, which
 * escapes and, in a session, length-prefixes and encrypts them.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace TALTEVAN
{
    /// <summary>
    /// One instance serves one address and port. Its state fields are written by the receive
    /// handler and read by the polling loops in the public methods, so those methods only make
    /// progress while the handler keeps running.
    /// </summary>
    public class SYVAVIOClient
    {
        /// <summary>
        /// Chunk size for binaryXFER uploads; binaryDump uses its own literal 512 for download
        /// requests.
        /// </summary>
        private const int BINARYXFER_CHUNK_SIZE = 512;

        /// <summary>
        /// Called for every received message with its bytes, whether all of them are printable
        /// ASCII, and whether the message came out of a decrypted session frame.
        /// </summary>
        public delegate void rxCallback(byte[] s, Boolean asciiPrintable, Boolean encrypted);
        /// <summary>
        /// Called with outgoing bytes, a printable flag, and whether a login session is active at
        /// the time of sending.
        /// </summary>
        public delegate void txCallback(Byte[] s, Boolean asciiPrintable, Boolean encrypted);
        /// <summary>
        /// Login stores the *_SENT values before sending; the receive handler moves them on to the
        /// *_RECV, OK or ERR values.
        /// </summary>
        private enum login_state  { LS_IDLE, LS_ERR, LS_ID_SENT, LS_ID_RECV, LS_LOGIN_SENT, LS_M0_RECV, LS_M1_SENT, LS_OK_RECV }
        /// <summary>
        /// binaryXFER sets BX_CHUNK_SENT per chunk; the handler moves it to BX_ACK_RECV on "ACK:"
        /// or to BX_ERR_RECV on "ERR".
        /// </summary>
        private enum binaryXfer_state { BX_IDLE, BX_CHUNK_SENT, BX_ACK_RECV, BX_ERR_RECV};
        /// <summary>
        /// PostXFER sets LX_START_SENT; the handler moves it to LX_READY_SEND or LX_ERR_SEND
        /// depending on the device's WLANWEBSERVER reply.
        /// </summary>
        private enum WlanXfer_state { LX_IDLE, LX_START_SENT, LX_READY_SEND, LX_SENDING, LX_ERR_SEND };
        /// <summary>
        /// binaryDump sets BD_REQ_SENT per chunk; the handler moves it to BD_DAT_RECV on a
        /// well-formed "DAT:" line or to BD_ERR_RECV on "ERR".
        /// </summary>
        private enum binaryDump_state { BD_IDLE, BD_REQ_SENT, BD_DAT_RECV, BD_ERR_RECV};
        /// <summary>
        /// binaryXFER passes the number of bytes sent so far as the second argument, not an
        /// absolute device address.
        /// </summary>
        public delegate void binaryXferCallback(object userArg, UInt32 currentAddress);

        private String pSYVAVIOAddress;
        private Int16 pSYVAVIOPort;
        private TcpClient pTCPClient;
        private NetworkStream pTCPStream;
        private System.IO.BinaryReader pSReader;
        private System.IO.BinaryWriter pSWriter;
        /// <summary>
        /// Set only by connect on success; cleared by disconnect and by the receive loop on an
        /// IOException. _send refuses to write while it is false.
        /// </summary>
        private Boolean pIsConnected;
        /// <summary>
        /// Runs pRxTask_DoWork; its ProgressChanged event carries each received message, with
        /// percentage 1 meaning decrypted and 0 meaning raw.
        /// </summary>
        private System.ComponentModel.BackgroundWorker pRxTask;
        private rxCallback pRxCb;
        private txCallback pTxCb;
        /// <summary>
        /// The login step currently awaited; read and written by both Login and the receive
        /// handler.
        /// </summary>
        private login_state pLoginState;
        private binaryXfer_state pBinaryXferState;
        private WlanXfer_state pWlanXferState;
        private string _ipAddress;
        /// <summary>
        /// CRC the device reported in its last "ACK:" line, compared against calcCRC of the chunk
        /// just sent.
        /// </summary>
        private ushort pBinaryACKRxCRC;
        private binaryDump_state pBinaryDumpState;
        /// <summary>
        /// CRC and decoded payload of the last "DAT:" reply; binaryDump checks both before copying.
        /// </summary>
        private ushort pBinaryDumpDATRxCRC;
        private byte[] pBinaryDumpDATRxData;
        /// <summary>
        /// pK is the MD5-derived login key; pM0 holds the raw bytes of the device's "M0:" reply.
        /// </summary>
        private byte[] pK, pM0;
        /// <summary>
        /// Device MAC parsed from the "ID:" reply; its low six bytes go into the login key
        /// material.
        /// </summary>
        private UInt64 pMACAddr;
        /// <summary>
        /// Session key and the two IV chains. pIV_DeviceRx encrypts what we send and pIV_DeviceTx
        /// decrypts what the device sends. Each is advanced in place after every message, so both
        /// ends must stay in step.
        /// </summary>
        private byte[] pSK, pIV_DeviceTx, pIV_DeviceRx;
        /// <summary>
        /// True between a successful Login and Logout or disconnect; it switches _send and the
        /// receive loop into encrypted framing.
        /// </summary>
        private Boolean pValidSession;

        /// <summary>
        /// Stores the endpoint and callbacks, resets every state machine to idle and wires the
        /// receive worker; no network activity happens until connect.
        /// </summary>
        public SYVAVIOClient(String addr, Int16 port, rxCallback rxCb, txCallback txCb)
        {
            pSYVAVIOAddress = addr;
            pSYVAVIOPort = port;
            pTCPClient = null;
            pTCPStream = null;
            pSReader = null;
            pSWriter = null;
            pIsConnected = false;
            pLoginState = login_state.LS_IDLE;
            pBinaryXferState = binaryXfer_state.BX_IDLE;
            pMACAddr = 0;
            pRxCb = rxCb;
            pTxCb = txCb;
            pWlanXferState = WlanXfer_state.LX_IDLE;
            pBinaryDumpState = binaryDump_state.BD_IDLE;
            pBinaryDumpDATRxCRC = 0;
            pBinaryDumpDATRxData = null;
            pSK = null;
            pIV_DeviceTx = null;
            pIV_DeviceRx = null;
            pValidSession = false;
        
            // Progress reporting is the channel that carries each received message out of the
            // worker, and cancellation is how disconnect stops it.
            pRxTask = new System.ComponentModel.BackgroundWorker();
            pRxTask.DoWork += new System.ComponentModel.DoWorkEventHandler(this.pRxTask_DoWork);
            pRxTask.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.pRxTask_ProgressChanged);
            pRxTask.WorkerSupportsCancellation = true;
            pRxTask.WorkerReportsProgress = true;
        }

        public Boolean connected()
        {
            return pIsConnected;
        }

        /// <summary>
        /// Opens the TCP link and starts the receive worker. With requireTest, an ICMP ping must
        /// succeed first. It returns false if already connected, if the ping fails, or if the
        /// socket cannot be opened.
        /// </summary>
        public Boolean connect(Boolean requireTest)
        {
            Boolean result = false;

            // A second call while connected would replace the stream and start the worker again,
            // so it is refused.
            if (pIsConnected)
                return false;

            try
            {
                Boolean fAttempt = false;
                if (requireTest)
                {
                    System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping();
                    string data = "ping";

                    int timeout = 300;
                    System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions(64, true);

                    // 300 ms timeout, TTL 64, don't-fragment; a reply other than Success leaves
                    // fAttempt false and nothing is opened.
                    System.Net.NetworkInformation.PingReply reply = p.Send(pSYVAVIOAddress, timeout, System.Text.Encoding.ASCII.GetBytes(data), options);

                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        fAttempt = true;
                    }
                }
                else
                    fAttempt = true;

                if (fAttempt)
                {
                    pTCPClient = new TcpClient(pSYVAVIOAddress, pSYVAVIOPort);
                    // Commands are short lines, so Nagle batching is turned off to send each one
                    // immediately.
                    pTCPClient.NoDelay = true;
                    pTCPClient.Client.DontFragment = true;

                    pTCPStream = pTCPClient.GetStream();
                    pSReader = new System.IO.BinaryReader(pTCPStream, System.Text.Encoding.UTF8);
                    pSWriter = new System.IO.BinaryWriter(pTCPStream, System.Text.Encoding.UTF8);
                    // The worker must start only after pSReader exists, because its loop reads
                    // from it directly.
                    pRxTask.RunWorkerAsync();
                    result = true;
                }
            }
            catch
            {
                // Any failure tears down whatever was partly built so that a later connect starts
                // from nulls.
                if (pTCPClient != null)
                    pTCPClient.Close();
                pTCPClient = null;
                pTCPStream = null;
                pSReader = null;
                pSWriter = null;
                result = false;
            }

            pIsConnected = result;
            return result;
        }

        /// <summary>
        /// Asks the worker to stop and closes the reader, writer and socket. Closing them makes a
        /// read blocked in the worker fail, so its loop comes back to the cancellation check. The
        /// session is dropped too, so a reconnect starts unencrypted.
        /// </summary>
        public Boolean disconnect()
        {
            Boolean result = false;

            if (pTCPClient == null)
                return false;

            pRxTask.CancelAsync();
            pSReader.Close();
            pSWriter.Close();
            pSReader.Dispose();
            pSWriter.Dispose();

            pTCPClient.Close();
            pTCPClient = null;
            pTCPStream = null;
            pSReader = null;
            pSWriter = null;

            result = true;

            pIsConnected = false;
            pValidSession = false;

            return result;
        }

        /// <summary>
        /// Reads size bytes from the device starting at address, in requests of at most 512 bytes.
        /// Each reply must match the requested length and its CRC. On the first bad or missing
        /// reply it returns only the bytes gathered so far, or null if none were gathered.
        /// </summary>
        public Byte[] binaryDump(UInt32 address, UInt32 size)
        {
            Byte[] data = new Byte[size];
            UInt32 dataSent = 0;
            int iTimeout;

            while (dataSent < size)
            {
                // For example, size 1300 yields requests of 512, 512 and 276 bytes at address,
                // address+0x200 and address+0x400.
                UInt32 chunkSize = ((size - dataSent) > 512u) ? 512u : (size - dataSent);
                iTimeout = 0;
                // Address goes as eight hex digits and the length in decimal, e.g.
                // "BINDUMP:00001000:512".
                String snd_string = String.Format("BINDUMP:{0:X8}:{1}", (address + dataSent), chunkSize);

                pBinaryDumpState = binaryDump_state.BD_REQ_SENT;
                Send(snd_string);
                // Up to 100 polls of 50 ms, about 5 seconds per chunk, waiting for the handler to
                // leave BD_REQ_SENT.
                while ((pBinaryDumpState == binaryDump_state.BD_REQ_SENT) && (iTimeout < 100))
                {
                    System.Threading.Thread.Sleep(50);
                    iTimeout++;
                }

                // Accepts the chunk only if a DAT reply arrived, its decoded length equals the
                // request and its CRC matches calcCRC of the decoded bytes.
                if ((pBinaryDumpState == binaryDump_state.BD_DAT_RECV) && 
                    (chunkSize == pBinaryDumpDATRxData.Length) &&
                    calcCRC(pBinaryDumpDATRxData) == pBinaryDumpDATRxCRC)
                {
                    Array.Copy(pBinaryDumpDATRxData, 0, data, dataSent, chunkSize);
                }
                else
                {
                    // Trims the result to the prefix already filled, e.g. a failure on the third
                    // chunk of 1300 returns 1024 bytes.
                    if (dataSent != 0)
                    {
                        byte[] cutDown = new byte[dataSent];
                        Array.Copy(data, 0, cutDown, 0, dataSent);
                        data = cutDown;
                    }
                    else
                        data = null;
                    break;
                }

                dataSent += chunkSize;
            }
            return data;
        }

        /// <summary>
        /// Writes b to the device at address in 512-byte Base64 chunks. It waits for each ACK and
        /// checks its CRC against the chunk. It returns false on the first timeout, ERR or CRC
        /// mismatch, and returns true for an empty array without sending anything.
        /// </summary>
        public Boolean binaryXFER(UInt32 address, Byte[] b, binaryXferCallback bxCb, Object userArg)
        {
            UInt32 dataSent = 0;
            Boolean result = true;
            int iTimeout;

            while (dataSent < b.Length)
            {
                // For a 1300-byte array the chunks are 512, 512 and 276 bytes, and bxCb sees 512,
                // 1024 and 1300.
                UInt32 chunkSize = (((UInt32)b.Length - dataSent) > BINARYXFER_CHUNK_SIZE) ? BINARYXFER_CHUNK_SIZE : ((UInt32)b.Length - dataSent);
                Byte[] chunk = new Byte[chunkSize];
                Array.Copy(b, dataSent, chunk, 0, chunkSize);
                iTimeout = 0;
                // Address as eight hex digits followed by the chunk in Base64, e.g.
                // "BINXFER:00002000:" plus the encoded bytes.
                String snd_string = String.Format("BINXFER:{0:X8}:{1}", (address + dataSent), Base64Encode(chunk));

                pBinaryXferState = binaryXfer_state.BX_CHUNK_SENT;
                Send(snd_string);
                // Same 5-second per-chunk wait as binaryDump: 100 polls of 50 ms.
                while ((pBinaryXferState == binaryXfer_state.BX_CHUNK_SENT) && (iTimeout < 100))
                {
                    System.Threading.Thread.Sleep(50);
                    iTimeout++;
                }

                // A timeout leaves BX_CHUNK_SENT, which also fails here, so timeout, ERR and a CRC
                // mismatch all stop the transfer.
                if ((pBinaryXferState != binaryXfer_state.BX_ACK_RECV) ||
                    (pBinaryACKRxCRC != calcCRC(chunk)))
                {
                    result = false;
                    break;
                }

                dataSent += chunkSize;
                // The callback runs after each acknowledged chunk, on the caller's thread.
                if (bxCb != null)
                    bxCb(userArg, dataSent);
            }
            // Returned to idle so that later ACK or ERR lines are ignored by the handler.
            pBinaryXferState = binaryXfer_state.BX_IDLE;
            return result;
        }

        /// <summary>
        /// Asks the device to start its WLAN web server, waits up to 10 seconds for it to report
        /// ready, then POSTs b to /upload_file over HTTP. It returns true once the upload has
        /// started, not when it finishes; completion and errors are reported by the WebClient event
        /// handlers.
        /// </summary>
        public bool PostXFER(UInt32 address, Byte[] b, binaryXferCallback bxCb, Object userArg)
        {
            int iTimeout;

            // The state is set before Send so that a fast reply cannot arrive while the handler is
            // still ignoring WLAN messages.
            pWlanXferState = WlanXfer_state.LX_START_SENT; 

            if (!Send("WLANWEBSERVER:START"))
                return false;

            iTimeout = 0;
            // 200 polls of 50 ms, about 10 seconds.
            while ((pWlanXferState == WlanXfer_state.LX_START_SENT) && (iTimeout < 200))
            {
                System.Threading.Thread.Sleep(50);
                iTimeout++;
            }

            // Covers both a timeout and an explicit "STARTED,ERR" reply.
            if (pWlanXferState != WlanXfer_state.LX_READY_SEND)
            {
                return false;
            }

            System.Net.WebClient client = new System.Net.WebClient();
            try
            {
                client.Headers.Add("Content-Type", "application/octet-stream");
                client.Headers.Add("User-Agent", "WMP Config Tool");
                client.Headers.Add("Accept: */*");
                // Uses the current Windows user's credentials for the request.
                client.Credentials = System.Net.CredentialCache.DefaultCredentials;
                client.UploadProgressChanged += WebClientUploadProgressChanged;
                client.UploadDataCompleted += WebClientUploadDataCompleted;

                // With no proxy, the request goes straight to the device address on the local
                // network.
                client.Proxy = null;
                Uri uploadUrl = new Uri("http://" + pSYVAVIOAddress + "/upload_file");
                // Asynchronous: progress and completion arrive on WebClientUploadProgressChanged
                // and WebClientUploadDataCompleted.
                client.UploadDataAsync(uploadUrl, b);
            }
            catch (Exception ee)
            {
                System.Windows.MessageBox.Show("Unable to upload FW file: " + ee.Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Shows a message box with the error text or a success notice once the HTTP upload
        /// finishes.
        /// </summary>
        private void WebClientUploadDataCompleted(object sender, System.Net.UploadDataCompletedEventArgs e)
        {
            if (e.Error != null)
                System.Windows.MessageBox.Show("Unable to upload FW file: " + e.Error.Message);
            else
                System.Windows.MessageBox.Show("Firmware downloaded successfully. Device will be restarted");
        }

        private void WebClientUploadProgressChanged(object sender, System.Net.UploadProgressChangedEventArgs e)
        {
            // Integer percentage of bytes sent, e.g. 256 of 1024 gives "25"; it is passed to the
            // transmit callback as "25 %".
            string value = ((e.BytesSent * 100) / e.TotalBytesToSend).ToString();
            if (pTxCb != null)
                pTxCb(System.Text.Encoding.ASCII.GetBytes(value+ " %"), true, pValidSession);
        }

        /// <summary>
        /// Sends LOGOUT and then clears the session flag; in that order the LOGOUT line itself
        /// still goes out encrypted.
        /// </summary>
        public Boolean Logout()
        {
            if (pValidSession)
            {
                Send("LOGOUT");
                pValidSession = false;
                return true;
            }

            return false;

        }
        /// <summary>
        /// Runs the login handshake: ID request, LOGIN with an encrypted random challenge R, then
        /// the device's M0 reply. M0 is checked, M1 is sent with a second random value S, and the
        /// code waits for OK. The session key comes from M0's first 8 bytes and S, and the IV
        /// chains from R. It returns true only after OK, when pValidSession is set.
        /// </summary>
        public Boolean Login(UInt32 pin)
        {
            Boolean result = false;
            int     i;
            Byte[]  r, c, s;

            System.Security.Cryptography.RandomNumberGenerator rnd = System.Security.Cryptography.RandomNumberGenerator.Create();
            
            // Each phase stores its *_SENT state before sending, so the handler recognises the
            // reply when it arrives.
            pLoginState = login_state.LS_ID_SENT;
            Send("ID");

            // Wait for ID
            i = 0;
            // Five polls of 200 ms, about 1 second, for the "ID:" reply that carries the MAC
            // address.
            while ((pLoginState == login_state.LS_ID_SENT) && (i < 5))
            {
                System.Threading.Thread.Sleep(200);
                i++;
            }

            if (pLoginState != login_state.LS_ID_RECV)
            {
                return result;
            }


            // Initialize decoded M0
            UInt32 pinCode = 0;
            UInt32 pin_cpy = pin;
            Byte[] pinCodeBytes = new Byte[16];

            // Packs the decimal PIN into BCD, lowest digit in the lowest nibble. For example, 1234
            // gives 4, then 3<<4, 2<<8 and 1<<12, so pinCode = 0x1234.
            Int16 shift = 0;
            do
            {
                pinCode |= (pin_cpy % 10) << shift;
                shift += 4;
                pin_cpy = pin_cpy / 10;
            }
            while (pin_cpy > 0);

            // The 16-byte key material is BCD PIN (big-endian), 0xAA, the six MAC bytes, 0x55,
            // then the BCD PIN again.
            pinCodeBytes[0] = (Byte)((pinCode >> 24) & 0xFF);
            pinCodeBytes[1] = (Byte)((pinCode >> 16) & 0xFF);
            pinCodeBytes[2] = (Byte)((pinCode >> 8) & 0xFF);
            pinCodeBytes[3] = (Byte)(pinCode & 0xFF);
            pinCodeBytes[4] = 0xAA;
            // MAC bytes go in lowest first; MAC 0x001122334455 fills bytes 5..10 with 55 44 33 22
            // 11 00.
            pinCodeBytes[5] = (Byte)((pMACAddr) & 0xFF);
            pinCodeBytes[6] = (Byte)((pMACAddr >> 8) & 0xFF);
            pinCodeBytes[7] = (Byte)((pMACAddr >> 16) & 0xFF);
            pinCodeBytes[8] = (Byte)((pMACAddr >> 24) & 0xFF);
            pinCodeBytes[9] = (Byte)((pMACAddr >> 32) & 0xFF);
            pinCodeBytes[10] = (Byte)((pMACAddr >> 40) & 0xFF);
            pinCodeBytes[11] = 0x55;
            pinCodeBytes[12] = (Byte)((pinCode >> 24) & 0xFF);
            pinCodeBytes[13] = (Byte)((pinCode >> 16) & 0xFF);
            pinCodeBytes[14] = (Byte)((pinCode >> 8) & 0xFF);
            pinCodeBytes[15] = (Byte)(pinCode & 0xFF);

            using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
            {
                // The 16-byte MD5 digest serves directly as the AES-128 key pK for the handshake
                // blocks.
                pK = md5Hash.ComputeHash(pinCodeBytes);
            }

            // Initialize decoded R
            Byte[] decodedR;
            decodedR = new byte[16];
            r = new byte[8];

            // R is 8 random bytes; it later seeds both IV chains, so it must stay unchanged until
            // those IVs are computed.
            rnd.GetBytes(r);

            Array.Copy(r, 0, decodedR, 0, r.Length);

            // The second half of the challenge block is a fixed pattern after the random half.
            decodedR[8] = 0xAB;
            decodedR[9] = 0xCD;
            decodedR[10] = 0xEF;
            decodedR[11] = 0x55;
            decodedR[12] = 0xAA;
            decodedR[13] = 0xFE;
            decodedR[14] = 0xDC;
            decodedR[15] = 0xBA;

            Byte[] encodedR = null;
            // One ECB block encrypted with pK, giving 16 bytes.
            encodedR = aesEncrypt(decodedR, pK);
            if (encodedR != null)
            {
                String s_Cr;
                UInt32 i1 = 0;
                s_Cr = "";
                // Hex-encodes the block as 32 uppercase hex digits for the LOGIN line.
                while (i1 < encodedR.Length)
                {
                    s_Cr += encodedR[i1].ToString("X2");
                    i1++;
                }

                // Send login message
                pLoginState = login_state.LS_LOGIN_SENT;
                // The LOGIN line is sent while pValidSession is still false, so it goes out as
                // plain text.
                Send("LOGIN:" + s_Cr);

                // Wait for M0
                i = 0;
                // Ten polls of 200 ms, about 2 seconds; an "ERR" reply sets LS_ERR and fails the
                // check below.
                while ((pLoginState == login_state.LS_LOGIN_SENT) && (i < 10))
                {
                    System.Threading.Thread.Sleep(200);
                    i++;
                }

                if (pLoginState != login_state.LS_M0_RECV)
                {
                    return result;
                }

                // Verify M0
                Byte[] decodedM0 = null;

                // Only the first 16 bytes of pM0 are decrypted with pK.
                decodedM0 = aesDecrypt(pM0, pK);
                if (decodedM0 == null)
                    return result;

                // The second half of the decrypted M0 must equal this fixed pattern. A mismatch
                // means the block was not encrypted with the same key, for example because the PIN
                // was wrong.
                if ((decodedM0[8] != 0xfe) ||
                    (decodedM0[9] != 0xa5) ||
                    (decodedM0[10] != 0x1b) ||
                    (decodedM0[11] != 0x1e) ||
                    (decodedM0[12] != 0x01) ||
                    (decodedM0[13] != 0x23) ||
                    (decodedM0[14] != 0x45) ||
                    (decodedM0[15] != 0x67))
                {
                    return result;
                }

                // Initialize decoded S
                c = new Byte[8];
                // c is the device-chosen first half of the session key.
                for (i = 0; i < 8; i++)
                {
                    c[i] = decodedM0[i];
                }

                Byte[] decodedS;
                decodedS = new byte[16];
                s = new Byte[8];

                // s is our own random half of the session key.
                rnd.GetBytes(s);

                for (i = 0; i < 8; i++)
                {
                    decodedS[i] = s[i];
                }

                // Fixed check pattern that fills the second half of the M1 block.
                decodedS[8] = 0x5A;
                decodedS[9] = 0xfe;
                decodedS[10] = 0xb0;
                decodedS[11] = 0xa7;
                decodedS[12] = 0xbe;
                decodedS[13] = 0xa1;
                decodedS[14] = 0xaf;
                decodedS[15] = 0xea;

                Byte[] encodedS = null;
                encodedS = aesEncrypt(decodedS, pK);
                if (encodedS == null)
                {
                    return result;
                }

                String s_Cs;

                i1 = 0;
                s_Cs = "";
                while (i1 < encodedS.Length)
                {
                    s_Cs += encodedS[i1].ToString("X2");
                    i1++;
                }

                // The state is set before sending so the handler treats the next "OK" as the
                // answer to M1.
                pLoginState = login_state.LS_M1_SENT;
                Send("M1:" + s_Cs);

                // Calculate SK
                pSK = new byte[16];
                // Session key = c (8 bytes from the device) followed by s (8 bytes from us).
                Array.Copy(c, 0, pSK, 0, c.Length);
                Array.Copy(s, 0, pSK, 8, s.Length);

                // Calculate server IV
                using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
                {
                    // The IV for decrypting device traffic is MD5 of R as sent.
                    pIV_DeviceTx = md5Hash.ComputeHash(r);
                }

                using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
                {
                    // Each byte of R is incremented, wrapping 0xFF to 0x00, before hashing, so the
                    // IV for our outgoing traffic differs from the device's.
                    r[0]++;
                    r[1]++;
                    r[2]++;
                    r[3]++;
                    r[4]++;
                    r[5]++;
                    r[6]++;
                    r[7]++;
                    pIV_DeviceRx = md5Hash.ComputeHash(r);
                }

                // Wait for OK
                i = 0;
                // Five polls of 200 ms, about 1 second, for "OK"; the key and IVs are already in
                // place but are unused until pValidSession is set.
                while ((pLoginState == login_state.LS_M1_SENT) && (i < 5))
                {
                    System.Threading.Thread.Sleep(200);
                    i++;
                }

                if (pLoginState != login_state.LS_OK_RECV)
                {
                    return result;

                }

                // Connection successfull
                pValidSession = true;

                // From here on _send encrypts and the receive loop decrypts frames of 16 bytes or
                // more.
                return true;
            }

            return result;
        }

        /// <summary>
        /// Reports the text to the transmit callback, then sends it with a trailing line feed;
        /// notify is false so _send does not report it a second time. A null string sends nothing
        /// and returns true.
        /// </summary>
        public Boolean Send(String s)
        {
            if (s != null)
            {
                if (pTxCb != null )
                    pTxCb(System.Text.Encoding.ASCII.GetBytes(s), true, pValidSession);

                // The appended line feed is the last byte, and _send escapes only the bytes before
                // it.
                return _send(System.Text.Encoding.ASCII.GetBytes(s + "\n"), false);
            }

            return true;
        }

        
        /// <summary>
        /// Escapes the buffer, then either appends a line feed and writes it, or inside a session
        /// frames it as "NNNN~" plus the payload, CBC-encrypts it, escapes the ciphertext and
        /// appends a line feed. It returns false if the link is down or any step throws.
        /// </summary>
        private Boolean _send(Byte[] buffer, Boolean notify)
        {
            Boolean result = false;

            // Writing is refused before connect or after the receive loop has seen the link drop.
            if (!pIsConnected)
                return result;

            try
            {
                // Escapes all but the last byte, which for Send(string) is the appended line feed.
                // When nothing needs escaping, escape returns the original array, so every byte
                // goes out as given; for "ABC" the unencrypted write is A B C LF LF.
                Byte[] escapedBuffer = escape(buffer, (UInt32)buffer.Length - 1);
                if (pValidSession)
                {
                    // Encrypt data from external world
                    // Append string length and tilda to string
                    String lenDelimit = String.Format("{0:0000}~", escapedBuffer.Length);

                    // Four-digit decimal length of the escaped payload, then '~'. For example,
                    // "ABC" plus its line feed gives "0004~ABC\n", 9 bytes, which is zero-padded
                    // to one 16-byte block.
                    Byte[] lenBytes = System.Text.Encoding.ASCII.GetBytes(lenDelimit);
                    Byte[] newString = new byte[escapedBuffer.Length + lenBytes.Length];

                    Array.Copy(lenBytes, 0, newString, 0, lenBytes.Length);
                    Array.Copy(escapedBuffer, 0, newString, lenBytes.Length, escapedBuffer.Length);

                    // Advances pIV_DeviceRx in place, so the next message uses the next IV in the
                    // chain.
                    Byte[] encBuffer = aesEncryptCBC(newString, pSK, pIV_DeviceRx);

                    // Ciphertext can contain NUL, CR, LF or 0xFE, so it is escaped again to keep
                    // the line framing intact.
                    Byte[] escapedBuffer2 = escape(encBuffer, (UInt32)encBuffer.Length);

                    Byte[] cryptedBuffer = new byte[escapedBuffer2.Length + 1];

                    Array.Copy(escapedBuffer2, 0, cryptedBuffer, 0, escapedBuffer2.Length);
                    // A single line feed ends the encrypted frame; the receive side reads up to
                    // it.
                    cryptedBuffer[escapedBuffer2.Length] = 10;

                    pSWriter.BaseStream.Write(cryptedBuffer, 0, cryptedBuffer.Length);
                }
                else
                {
                    Byte[] buffer2 = new byte[escapedBuffer.Length + 1];
                    Array.Copy(escapedBuffer, 0, buffer2, 0, escapedBuffer.Length);
                    buffer2[escapedBuffer.Length] = 10;
                    pSWriter.BaseStream.Write(buffer2, 0, buffer2.Length);
                }

                // Do not report internal message
                if ((notify) && (pTxCb != null))
                {
                    // Only Send(byte[]) reports here; Send(string) already reported the text
                    // before framing.
                    pTxCb(buffer, false, pValidSession);
                }

                result = true;
            }
            catch
            {

            }

            return result;
        }
        /// <summary>
        /// Sends raw bytes and reports them to the transmit callback once they are written.
        /// </summary>
        public Boolean Send(Byte[] buffer)
        {
            return _send(buffer, true);
        }


        /// <summary>
        /// Runs with each message from the worker, classifies it as printable or not, and feeds
        /// printable messages through every state machine before passing the buffer to the receive
        /// callback.
        /// </summary>
        private void pRxTask_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            Boolean fNonEscaped;
            Byte[] buf;
            Boolean fEncrypted;

            buf = (e.UserState as Byte[]);
            // Percentage 1 marks a message recovered from an encrypted frame; 0 marks raw or
            // undecrypted bytes.
            fEncrypted = (e.ProgressPercentage == 1);


            // Check if un-escaped buffer was escaped
            // This is development convience, so we can see all 
            // trafic with readable format
            UInt32 i = 0;
            Boolean fEscapedBuffer = false;
            // Stops at the first byte outside 32..126; "ACK:1A2B" is printable, while a buffer
            // holding ciphertext usually is not.
            while ((i < buf.Length) && (!fEscapedBuffer))
            {
                if ((buf[i] < 32) || (buf[i] >= 127))
                    fEscapedBuffer = true;
                else
                    i++;
            }

            fNonEscaped = !fEscapedBuffer;

            // Use received data to check login nessage
            if (fNonEscaped)
            {
                // The same response is offered to all four state machines; each one only reacts in
                // its waiting state.
                String response = System.Text.Encoding.ASCII.GetString(buf);

                switch (pLoginState)
                {
                    case login_state.LS_IDLE:
                        break;

                    case login_state.LS_ID_SENT:
                        if (response.StartsWith("ID:"))
                        {
                            // Takes 12 hex digits right after the first comma. For example,
                            // "ID:x,001122334455" gives pMACAddr 0x001122334455. A shorter tail
                            // throws out of the handler.
                            String s_id = response.Substring(response.IndexOf(',') + 1, 12);
                            pMACAddr = UInt64.Parse(s_id, System.Globalization.NumberStyles.HexNumber);
                            pLoginState = login_state.LS_ID_RECV;
                        }
                        break;

                    case login_state.LS_ID_RECV:
                        break;

                    case login_state.LS_LOGIN_SENT:
                        if (response.StartsWith("M0:"))
                        {
                            String s_m0 = response.Substring(response.IndexOf(':') + 1);
                            // Two hex digits per byte; 32 hex digits give the 16-byte block that
                            // Login decrypts.
                            pM0 = new Byte[s_m0.Length / 2];

                            int i1 = 0;
                            int j1 = 0;
                            while (i1 < s_m0.Length)
                            {
                                String s_b = s_m0.Substring(i1, 2);
                                pM0[j1] = Byte.Parse(s_b, System.Globalization.NumberStyles.HexNumber);
                                i1 += 2;
                                j1++;
                            }
                            pLoginState = login_state.LS_M0_RECV;
                        }
                        else if (response.StartsWith("ERR"))
                        {
                            pLoginState = login_state.LS_ERR;
                        }
                        break;

                    case login_state.LS_M0_RECV:
                        break;

                    case login_state.LS_M1_SENT:
                        if (response.StartsWith("OK"))
                        {
                            pLoginState = login_state.LS_OK_RECV;
                        }
                        break;

                    case login_state.LS_OK_RECV:
                        break;
                }

                switch (pBinaryXferState)
                {
                    case binaryXfer_state.BX_IDLE:
                        break;

                    case binaryXfer_state.BX_CHUNK_SENT:
                        if (response.StartsWith("ACK:"))
                        {
                            // Four hex digits after "ACK:"; "ACK:1A2B" stores 0x1A2B for
                            // binaryXFER to compare.
                            String s_crc = response.Substring(4, 4);
                            pBinaryACKRxCRC = UInt16.Parse(s_crc, System.Globalization.NumberStyles.HexNumber);
                            pBinaryXferState = binaryXfer_state.BX_ACK_RECV;
                        }
                        else if (response.StartsWith("ERR"))
                            pBinaryXferState = binaryXfer_state.BX_ERR_RECV;
                        break;

                    case binaryXfer_state.BX_ACK_RECV:
                        break;
                }

                switch (pBinaryDumpState)
                {
                    case binaryDump_state.BD_IDLE:
                        break;

                    case binaryDump_state.BD_REQ_SENT:
                        if (response.StartsWith("DAT:"))
                        {
                            // Expects "DAT:" plus four hex CRC digits and a colon at index 8, then
                            // Base64 data from index 9, e.g. "DAT:1A2B:AAEC".
                            if (response[8] == ':')
                            {
                                String s_crc = response.Substring(4, 4);
                                pBinaryDumpDATRxCRC = UInt16.Parse(s_crc, System.Globalization.NumberStyles.HexNumber);

                                String s_dat = response.Substring(9);
                                pBinaryDumpDATRxData = Base64Decode(s_dat);
                                pBinaryDumpState = binaryDump_state.BD_DAT_RECV;
                            }
                        }
                        else if (response.StartsWith("ERR"))
                            pBinaryDumpState = binaryDump_state.BD_ERR_RECV;
                        break;

                    case binaryDump_state.BD_DAT_RECV:
                        break;

                    case binaryDump_state.BD_ERR_RECV:
                        break;
                }

                switch (pWlanXferState)
                {
                    case WlanXfer_state.LX_IDLE:
                        break;

                    case WlanXfer_state.LX_START_SENT:
                        // Matched anywhere in the line, not only at its start.
                        if (response.Contains("WLANWEBSERVER:STARTED,OK"))
                        {
                            pWlanXferState = WlanXfer_state.LX_READY_SEND;
                        }
                        else if (response.Contains("WLANWEBSERVER:STARTED,ERR"))
                        {
                            pWlanXferState = WlanXfer_state.LX_ERR_SEND;
                        }
                        break;
                }

            }

            // Every message reaches the callback, whether or not a state machine used it.
            if (pRxCb != null)
                pRxCb(buf, fNonEscaped, fEncrypted);
        }

        /// <summary>
        /// Loops until cancelled. It reads one line up to LF with CRs dropped, unescapes it, and
        /// outside a session reports it raw. Inside a session, with at least 16 bytes, it decrypts
        /// and, if the plaintext is length-framed, splits it into lines and reports each one as
        /// encrypted.
        /// </summary>
        private void pRxTask_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;

            // Cancellation is checked only between lines, so a blocked read must fail first;
            // disconnect closes the stream to cause that.
            while (!worker.CancellationPending)
            {
                if (pTCPClient != null)
                {
                    if (pIsConnected)
                    {
                        try
                        {
                            // One line may hold at most 65536 bytes after CRs are dropped.
                            Byte[] receiveBuffer = new Byte[65536];

                            int count = 0;
                            Byte b;
                            // ReadByte blocks until data arrives; the line feed ends the line and
                            // is not stored.
                            while ((b = pSReader.ReadByte()) != 10)
                            {
                                if ((b != 13) && (b != 10))
                                    receiveBuffer[count++] = b;
                            }

                            Byte[] tmpBuffer = new Byte[count];
                            Array.Copy(receiveBuffer, 0, tmpBuffer, 0, count);

                            // Undoes the 0xFE escape pairs, e.g. 41 FE 31 becomes 41 0D.
                            Byte[] escapedBuffer = unescape(tmpBuffer);

                            // Buffers shorter than one AES block are passed through as raw even
                            // during a session.
                            if ((pValidSession) && (escapedBuffer.Length >= 16))
                            {
                                // Decrypt from modem encrypted buffer
                                Byte[] decodedBuffer = aesDecryptCBC(escapedBuffer, pSK, pIV_DeviceTx);

                                // Check if data is ascii-encoded. 
                                if (decodedBuffer[4] == 0x7e)
                                {
                                    Byte[] finalBuffer = null;

                                    // A '~' at offset 4 means the plaintext starts with a
                                    // four-digit decimal length, as _send produces.
                                    Byte[] lenBuffer = new byte[4];
                                    Array.Copy(decodedBuffer, 0, lenBuffer, 0, 4);

                                    String lenString = System.Text.Encoding.ASCII.GetString(lenBuffer);
                                    // For example, "0012~" followed by 12 bytes gives lenBytes 12,
                                    // of which the last two are the device's CR LF.
                                    Int32 lenBytes = Int32.Parse(lenString);

                                    // Strip off trailing '\r\n' from device
                                    finalBuffer = new byte[lenBytes - 2];
                                    // Copies lenBytes-2 bytes after the '~', dropping the trailing
                                    // CR LF and the zero padding that follows.
                                    Array.Copy(decodedBuffer, 5, finalBuffer, 0, lenBytes - 2);

                                    // Device might send multiple messages in one packet.
                                    // Need to split them up
                                    count = 0;
                                    Int32 messageLen = 0;
                                    // Collects bytes up to each CR or LF and reports them as one
                                    // message; empty runs between consecutive terminators are
                                    // skipped.
                                    Byte[] fragBuffer = new Byte[finalBuffer.Length];

                                    while (count < finalBuffer.Length)
                                    {
                                        Byte b1 = finalBuffer[count];
                                        if ((b1 != 13) && (b1 != 10))
                                            fragBuffer[messageLen++] = b1;
                                        else
                                        {
                                            if (messageLen > 0)
                                            {
                                                Byte[] rptBuffer = new byte[messageLen];
                                                Array.Copy(fragBuffer, rptBuffer, messageLen);
                                                worker.ReportProgress(1, rptBuffer);
                                            }
                                            messageLen = 0;
                                        }
                                        count++;
                                    }
                                    // The last message may end without a terminator, so whatever
                                    // is left is still reported.
                                    if (messageLen > 0)
                                    {
                                        Byte[] rptBuffer = new byte[messageLen];
                                        Array.Copy(fragBuffer, rptBuffer, messageLen);
                                        worker.ReportProgress(1, rptBuffer);
                                    }

                                }
                                else
                                {
                                    worker.ReportProgress(0, escapedBuffer);
                                }
                            }
                            else
                            {
                                // Outside a session, or for short buffers, the unescaped line is
                                // reported unchanged with percentage 0.
                                worker.ReportProgress(0, escapedBuffer);
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            // The unit closed the link or the network dropped: the link is down
                            pIsConnected = false;
                            // Leaving the loop ends the worker, so nothing more is received until
                            // connect starts it again.
                            break;
                        }
                        catch
                        {
                        }
                    }
                    else
                        System.Threading.Thread.Sleep(1000);
                }
                else
                    System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Writes b XOR c into a element by element; a may be the same array as b. Arrays of
        /// different lengths leave a unchanged.
        /// </summary>
        private void xorArrays(Byte[] a, Byte[] b, Byte[] c)
        {
            if ((a.Length == b.Length) && (b.Length == c.Length))
            {
                for (int i = 0; i < a.Length; i++)
                {
                    a[i] = (Byte)(b[i] ^ c[i]);
                }
            }
        }

        /// <summary>
        /// Advances an IV chain in place: the first byte is incremented, then the whole 16 bytes
        /// are replaced by their MD5. Sender and receiver must apply this exactly once per message
        /// to stay in step.
        /// </summary>
        private void incrementIV(Byte[] iv)
        {
            iv[0]++;
            using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
            {
                Byte[] h = md5Hash.ComputeHash(iv);
                Array.Copy(h, 0, iv, 0, 16);
            }
        }

        /// <summary>
        /// Encrypts exactly one 16-byte block of m with AES-ECB under k; bytes beyond the first 16
        /// are ignored.
        /// </summary>
        private Byte[] aesEncrypt(Byte[] m, Byte[] k)
        {
            Byte[] result = null;

            using (System.Security.Cryptography.Aes aesInstance = System.Security.Cryptography.Aes.Create())
            {
                aesInstance.Key = k;
                aesInstance.Mode = System.Security.Cryptography.CipherMode.ECB;

                System.Security.Cryptography.ICryptoTransform encryptor = aesInstance.CreateEncryptor();

                using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            // With the default PKCS7 padding, the stream yields the block
                            // ciphertext plus one padding block. Keeping only the first 16 bytes
                            // gives plain single-block ECB.
                            swEncrypt.BaseStream.Write(m, 0, 16);
                        }

                        Byte[] encryptedBytes = msEncrypt.ToArray();
                        result = new Byte[16];
                        Array.Copy(encryptedBytes, 0, result, 0, 16);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decrypts exactly the first 16 bytes of c with AES-ECB under k and returns 16 bytes.
        /// </summary>
        private Byte[] aesDecrypt(Byte[] c, Byte[] k)
        {
            Byte[] result = null;

            using (System.Security.Cryptography.Aes aesInstance = System.Security.Cryptography.Aes.Create())
            {
                aesInstance.Key = k;
                aesInstance.Mode = System.Security.Cryptography.CipherMode.ECB;
                // No padding is removed, since the block is raw protocol data rather than a padded
                // message.
                aesInstance.Padding = System.Security.Cryptography.PaddingMode.None;

                System.Security.Cryptography.ICryptoTransform decryptor = aesInstance.CreateDecryptor();

                using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        using (System.IO.StreamWriter swDecrypt = new System.IO.StreamWriter(csDecrypt))
                        {
                            swDecrypt.BaseStream.Write(c, 0, 16);
                        }

                        result = msDecrypt.ToArray();
                    }
                }
            }
            return result;
        }

        /*
          CBC mode.
    
          The last block is zero-padded to 16 bytes.
          Length of iv must be 16.
        */
        private Byte[] aesEncryptCBC(Byte[] m, Byte[] k, Byte[] iv)
        {
            // Number of whole blocks plus one for a partial tail, e.g. 9 bytes gives 1 block and
            // 32 bytes gives 2.
            int uilen = m.Length / 16;
            int remainder;

            if (((m.Length) % 16) == 0)
                remainder = 0;
            else
                remainder = 1;

            // Zero-filled, so a short final block is padded with zeros.
            Byte[] result = new Byte[(uilen + remainder) * 16];
            System.Array.Clear(result, 0, result.Length);

            Byte[] ivt = new Byte[16];
            UInt32 i = 0;

            // The working chain starts from the caller's IV before it is advanced below.
            System.Array.Copy(iv, 0, ivt, 0, 16);

            System.Diagnostics.Debug.Print(String.Format("aesEncryptCBC IV {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2}",
                iv[0], iv[1], iv[2], iv[3], iv[4], iv[5], iv[6], iv[7], iv[8], iv[9], iv[10], iv[11], iv[12], iv[13], iv[14], iv[15]));

            // Moves the caller's IV array to the next value in place, ready for the next message.
            incrementIV(iv);

            while (i < m.Length)
            {
                Byte[] h = null;
                Byte[] mpt = new Byte[16];
                System.Array.Clear(mpt, 0, 16);

                // Copies up to 16 bytes; the last block takes only what remains and keeps zeros
                // after it.
                System.Array.Copy(m, (i), mpt, 0, ((m.Length > (16 + i)) ? 16 : m.Length - i));
                xorArrays(mpt, mpt, ivt);
                h = aesEncrypt(mpt, k);
                System.Array.Copy(h, 0, result, i, 16);
                // Each ciphertext block becomes the chaining value for the next block.
                System.Array.Copy(h, 0, ivt, 0, 16);
                i += 16;
            }

            return result;
        }

        /// <summary>
        /// CBC decryption with k, starting from iv and advancing the caller's iv in place. c must
        /// hold whole 16-byte blocks; a shorter tail makes the copy throw.
        /// </summary>
        private Byte[] aesDecryptCBC(Byte[] c, Byte[] k, Byte[] iv)
        {
            Byte[] result = new Byte[c.Length];

            Byte[] ivt = new Byte[16];
            Int32 i = 0;

            // The copy keeps the original IV for this message while the caller's array moves on.
            System.Array.Copy(iv, 0, ivt, 0, 16);

            System.Diagnostics.Debug.Print(String.Format("aesDecryptCBC IV {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2} {11:X2} {12:X2} {13:X2} {14:X2} {15:X2}",
                iv[0], iv[1], iv[2], iv[3], iv[4], iv[5], iv[6], iv[7], iv[8], iv[9], iv[10], iv[11], iv[12], iv[13], iv[14], iv[15]));

            incrementIV(iv);

            while (i < c.Length)
            {

                Byte[] h = null;
                Byte[] cpt = new Byte[16];
                Byte[] pt = new Byte[16];

                // The ciphertext block, not the plaintext, is chained into the next XOR.
                System.Array.Copy(c, i, cpt, 0, 16);
                h = aesDecrypt(cpt, k);
                xorArrays(pt, h, ivt);
                System.Array.Copy(pt, 0, result, i, 16);
                System.Array.Copy(cpt, 0, ivt, 0, 16);
                i += 16;
            }

            return result;
        }



        /// <summary>
        /// Replaces each NUL, CR, LF or 0xFE among the first buffLen bytes with 0xFE plus '0', '1',
        /// '2' or 0xFE, and appends a line feed. When nothing needs escaping, it returns the input
        /// array unchanged with no line feed added.
        /// </summary>
        private Byte[] escape(Byte[] buffer, UInt32 buffLen)
        {
            UInt32 i = 0;
            UInt32 escapeLen = 0;

            while (i < buffLen)
            {
                if ((buffer[i] == 0xfe) ||
                    (buffer[i] == 0x0d) ||
                    (buffer[i] == 0x0a) ||
                    (buffer[i] == 0x00))
                {
                    // Each escaped byte takes two output bytes, e.g. 41 0D with buffLen 2 gives
                    // escapeLen 3.
                    escapeLen += 2;
                }
                else
                    escapeLen += 1;
                i++;
            }

            // Returning the same array skips copying and the trailing line feed.
            if (escapeLen == buffLen)
                return buffer;

            if (escapeLen > buffLen)
            {
                Byte[] t = new Byte[escapeLen + 1];
                UInt32 j = 0;
                i = 0;

                while (i < buffLen)
                {
                    if ((buffer[i] == 0xfe) ||
                        (buffer[i] == 0x0d) ||
                        (buffer[i] == 0x0a) ||
                        (buffer[i] == 0x00))
                    {
                        // 41 0D becomes 41 FE 31, followed by the 0A stored below.
                        t[j++] = 0xfe;
                        switch (buffer[i])
                        {
                            case 0x00: t[j++] = 0x30; break;
                            case 0x0d: t[j++] = 0x31; break;
                            case 0x0a: t[j++] = 0x32; break;
                            case 0xfe: t[j++] = 0xfe; break;
                            default:
                                t[j++] = buffer[i];
                                break;
                        }
                    }
                    else
                        t[j++] = buffer[i];

                    i++;
                }

                // The extra slot allocated above holds the line feed.
                t[escapeLen] = 0x0a;

                return t;
            }
            else
                return null;
        }

        /// <summary>
        /// Reverses escape: each 0xFE and the byte after it become one byte, e.g. 41 FE 32 becomes
        /// 41 0A. A buffer without 0xFE is returned as the same array.
        /// </summary>
        private Byte[] unescape(Byte[] buffer)
        {
            UInt32 i = 0;
            UInt32 unescapeLen = 0;

            while (i < buffer.Length)
            {
                // The byte after 0xFE belongs to the same pair, so it is skipped while counting.
                if (buffer[i] == 0xfe)
                {
                    i++;
                }
                i++;
                unescapeLen++;
            }

            if (unescapeLen == buffer.Length)
                return buffer;

            if (unescapeLen < buffer.Length)
            {
                Byte[] t = new Byte[unescapeLen];
                UInt32 j = 0;
                i = 0;

                // Fills exactly the counted output length, consuming two input bytes per escape
                // pair.
                while (j < t.Length)
                {
                    if (buffer[i] == 0xfe)
                    {
                        i++;
                        switch (buffer[i])
                        {
                            case 0x30: t[j++] = 0x00; break;
                            case 0x31: t[j++] = 0x0d; break;
                            case 0x32: t[j++] = 0x0a; break;
                            case 0xfe: t[j++] = 0xfe; break;
                            default:
                                t[j++] = buffer[i];
                                break;
                        }
                        i++;
                    }
                    else
                        t[j++] = buffer[i++];
                }

                return t;
            }

            return null;
        }

        /// <summary>
        /// Converts a byte array to a Base64 encoded string
        /// </summary>
        /// <param name="b"></param>
        /// <returns>Result as a Base64 encoded string</returns>
        private static String Base64Encode(Byte[] b)
        {
            return System.Convert.ToBase64String(b);
        }

        /// <summary>
        /// Converts a Base64 encoded string to a byte array
        /// </summary>
        /// <param name="base64EncodedData"></param>
        /// <returns>Result as a raw byte array</returns>
        private static Byte[] Base64Decode(String base64EncodedData)
        {
            return System.Convert.FromBase64String(base64EncodedData);
        }


        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001 and initial value 0xFFFF, the Modbus
        /// variant; for the ASCII bytes "123456789" it gives 0x4B37. binaryXFER and binaryDump
        /// compare it with the CRC in the device's replies.
        /// </summary>
        private ushort calcCRC(Byte[] data)
        {
            ushort crc = 0xffff;
            int i = 0;

            while (i < data.Length)
            {
                // Each byte is folded into the low bits, then eight shift steps follow, each
                // XORing in 0xA001 when the bit shifted out was 1.
                crc ^= data[i];
                
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);

                i++;
            }

            return crc;
        }


    }
}
