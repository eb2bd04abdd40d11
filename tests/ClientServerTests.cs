/*
 * Runs the UDP alive-notify client and server over loopback. Each test gets a new server, whose
 * receiving thread is started in the constructor and stopped in Dispose, and a client that sends
 * datagrams to it. Take reads the way the form's consumer reads: it polls the received-byte count,
 * then enters the server's P/V section to read the buffer and clear the count. The tests check
 * that a notice arrives whole, that stopping ends the receiving thread, that P admits one caller
 * at a time, and that broadcast and back-to-back notices are delivered.
 */
using System;
using System.Reflection;
using System.Threading;
using ClientServer;
using Xunit;

namespace WinChat.Tests
{
    // TcpUdpClient and TcpUdpServer over loopback, read with P/V as UserFrm reads them.
    [Collection("port 4570")]
    public class ClientServerTests : IDisposable
    {
        private readonly TcpUdpServer server = new TcpUdpServer();
        private readonly TcpUdpClient client = new TcpUdpClient();
        /// <summary>
        /// Reads the private receiving-thread field by name; if that field is renamed, GetField
        /// returns null and every test using it throws on GetValue.
        /// </summary>
        private static readonly FieldInfo receiverOf = typeof(TcpUdpServer).GetField("udpAliveThread", BindingFlags.NonPublic | BindingFlags.Instance);

        public ClientServerTests()
        {
            server.start_Aliveservers();
            // Gives the receiving thread time to bind the port before a test sends; a datagram
            // sent to an unbound UDP port is dropped.
            Thread.Sleep(300);
        }

        public void Dispose()
        {
            server.stop_Aliveservers();
        }

        // What UserFrm.HandleReceivePackage does: wait for a count, take P, read, set the count to 0, V.
        private string Take()
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            // Polls every millisecond and fails after five seconds.
            while (server.udpAliveNotifyBytesReceived == 0)
            {
                Assert.True(DateTime.Now < end, "no datagram handed over");
                Thread.Sleep(1);
            }
            server.P();
            // The buffer is padded with NULs, so the count must match the trimmed length; "first"
            // gives 5.
            string text = server.AlivedataReceivedUcp.TrimEnd('\0');
            Assert.Equal(text.Length, server.udpAliveNotifyBytesReceived);
            // Clearing the count while inside P/V marks the datagram as taken.
            server.udpAliveNotifyBytesReceived = 0;
            server.V();
            return text;
        }

        [Fact]
        public void NoticeArrivesWholeAndStopEndsTheThread()
        {
            client.sendAliveNotify("127.0.0.1", "<Package><Type>Alive</Type></Package>");
            Assert.Equal("<Package><Type>Alive</Type></Package>", Take());

            Thread receiver = (Thread)receiverOf.GetValue(server);
            server.stop_Aliveservers();
            Assert.True(receiver.Join(5000));
        }

        [Fact]
        public void StopRightAfterStartEndsTheThread()
        {
            // Frees the port held by the fixture's server before a second server binds it.
            server.stop_Aliveservers();
            Thread.Sleep(200);
            TcpUdpServer other = new TcpUdpServer();
            other.start_Aliveservers();
            Thread receiver = (Thread)receiverOf.GetValue(other);
            other.stop_Aliveservers();
            Assert.True(receiver.Join(5000));
        }

        [Fact]
        public void PLetsOneCallerInAtATime()
        {
            int inside = 0, most = 0;
            ManualResetEvent go = new ManualResetEvent(false);
            ThreadStart work = () =>
            {
                go.WaitOne();
                for (DateTime end = DateTime.Now.AddMilliseconds(500); DateTime.Now < end; )
                {
                    server.P();
                    // Counts callers that are between P and V at once; if two were inside, most
                    // would become 2.
                    most = Math.Max(most, ++inside);
                    inside--;
                    server.V();
                }
            };
            Thread first = new Thread(work) { IsBackground = true }, second = new Thread(work) { IsBackground = true };
            first.Start();
            second.Start();
            go.Set();
            // A join times out if some caller is left blocked in P.
            Assert.True(first.Join(10000) && second.Join(10000), "a caller waits in P for good");
            Assert.Equal(1, most);
            // Balanced P/V pairs must leave the count where it started, at 1.
            Assert.Equal(1, server.S);
        }

        [Fact]
        public void NoticeToBroadcastAddressArrives()
        {
            client.sendAliveNotify("127.255.255.255", "to all");
            Assert.Equal("to all", Take());
        }

        [Fact]
        public void NoticesSentBackToBackAreBothHandedOver()
        {
            client.sendAliveNotify("127.0.0.1", "first");
            client.sendAliveNotify("127.0.0.1", "second");
            // Both datagrams are sent before either is taken, so the first must not be overwritten
            // by the second.
            Thread.Sleep(200);
            Assert.Equal("first", Take());
            Assert.Equal("second", Take());
        }
    }
}
