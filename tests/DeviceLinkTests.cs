/*
 * Drives SYVAVIOClient against an in-process Unit listening on loopback with PIN 2468 and
 * discovery off. The constructor starts the unit, builds a client whose callback queues each
 * received line with its encrypted flag, and connects. Tests then send commands and poll that
 * queue through WaitFor. Dispose disconnects the client before stopping the unit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace TALTEVAN.Tests
{
    /// <summary>
    /// The unit link (SYVAVIOClient) against the device stand-in on a free loopback port.
    /// </summary>
    public class DeviceLinkTests : IDisposable
    {
        /// <summary>
        /// Lines are never removed, so lookups see every line since the first connect. The
        /// concurrent queue lets the receive thread add while the test thread reads.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<string, bool>> received = new ConcurrentQueue<Tuple<string, bool>>();
        private readonly Unit unit;
        private readonly SYVAVIOClient client;

        public DeviceLinkTests()
        {
            // The client takes an Int16 port, so the port is picked below 32768.
            Random random = new Random();
            while (unit == null)
            {
                // If Start throws SocketException, as when the port is taken, the loop tries
                // another random port until one starts.
                Unit candidate = new Unit(new UnitSettings { Port = random.Next(20000, 32000), ListenAddress = IPAddress.Loopback, Discovery = false, Pin = 2468 });
                try
                {
                    candidate.Start();
                    unit = candidate;
                }
                catch (SocketException)
                {
                }
            }
            client = new SYVAVIOClient("127.0.0.1", (short)unit.Settings.Port,
                (line, printable, encrypted) => received.Enqueue(Tuple.Create(Encoding.ASCII.GetString(line), encrypted)), null);
            Assert.True(Connect());
        }

        /// <summary>
        /// The link's receive callbacks go to the context current at connect; here they run at
        /// once on the receiving thread, in order, as on an idle UI thread.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        private bool Connect()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            // Installed only around the connect call, since that is when the link captures the
            // context. The finally block restores the test thread's own context even if connect
            // throws.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            try
            {
                if (!client.connect(false))
                    return false;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // The receive loop may first sleep a second: wait until it reads, as a login's waits are short.
            int ids = received.Count(l => l.Item1.StartsWith("ID:"));
            client.Send("ID");
            // Counting ID replies before sending keeps an earlier reply from satisfying the wait.
            // The wait gives up after 5000 ms.
            return SpinWait.SpinUntil(() => received.Count(l => l.Item1.StartsWith("ID:")) > ids, 5000);
        }

        public void Dispose()
        {
            client.disconnect();
            unit.Stop();
        }

        private Tuple<string, bool> WaitFor(string prefix)
        {
            // Polls up to 100 times at 50 ms, about five seconds. It returns the first queued line
            // with the prefix, even one from an earlier request.
            for (int i = 0; i < 100; i++)
            {
                Tuple<string, bool> line = received.FirstOrDefault(l => l.Item1.StartsWith(prefix));
                if (line != null)
                    return line;
                Thread.Sleep(50);
            }
            throw new TimeoutException("No line starting with " + prefix);
        }

        [Fact]
        public void InfoRepliesReachTheRxCallback()
        {
            Assert.True(client.Send("INFO"));

            Assert.Equal("INFO:HASH,500:302", WaitFor("INFO:HASH").Item1);
            Assert.Equal("INFO:RUNVERSION,1.0.0", WaitFor("INFO:RUNVERSION").Item1);
            // Before login, the device info reply arrives unencrypted. After login, the PONG in
            // the next test is flagged encrypted.
            Assert.False(WaitFor("INFO:DEVICEINFO").Item2);
        }

        [Fact]
        public void LoginWithThePinOpensAnEncryptedSession()
        {
            Assert.True(client.Login(2468));

            Assert.True(client.Send("PING"));
            Tuple<string, bool> pong = WaitFor("PONG");
            Assert.Equal("PONG:-50", pong.Item1);
            Assert.True(pong.Item2);
        }

        [Fact]
        public void LoginWithAWrongPinFails()
        {
            Assert.False(client.Login(1357));
        }

        [Fact]
        public void LoginAgainAfterReconnectingWithoutLogout()
        {
            Assert.True(client.Login(2468));
            client.disconnect();
            // SpinUntil calls Connect again until it returns true or 5000 ms pass, giving the unit
            // time to take the new connection.
            Assert.True(SpinWait.SpinUntil(Connect, 5000));
            Assert.True(client.Login(2468));
        }

        [Fact]
        public void TheLinkIsDownOnceTheUnitClosesIt()
        {
            unit.Stop();

            Assert.True(SpinWait.SpinUntil(() => !client.connected(), 5000));
        }

        [Fact]
        public void BinaryTransferIsAcknowledgedAndReadsBack()
        {
            byte[] image = new byte[1300];
            new Random(3).NextBytes(image);
            image[5] = 0x0A;
            image[6] = 0xFE;
            List<uint> progress = new List<uint>();

            Assert.True(client.binaryXFER(0x10000000, image, (arg, sent) => progress.Add(sent), null));

            // The callback gets the running total of bytes sent. 1300 goes as 512, 512 and 276, so
            // the totals are 512, 1024 and 1300.
            Assert.Equal(new uint[] { 512, 1024, 1300 }, progress);
            // Reading 1300 bytes back from the same address must return the image unchanged.
            Assert.Equal(image, client.binaryDump(0x10000000, 1300));
        }
    }
}
