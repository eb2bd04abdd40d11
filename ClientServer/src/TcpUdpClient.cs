using System;
using System.Net;                   //for accessing Dns
using System.Net.Sockets;
using System.Text;

namespace ClientServer
{
    /// <summary>
    /// Uses a UDP/IP socket to send Alive Notification messages
    /// TcpUdpClient.
    /// This is a windows CE program. It should run on Visual Studio .NET (no Windows CE)
    /// </summary>
    public class TcpUdpClient
    {
        
        private UdpClient  udpAliveNotifyClient;

        private int intSendAttempts;  // Counts the send attempts, at most 3
        private Boolean blSendSucess;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TcpUdpClient()
        {
            
        }

        /// <summary>
        /// Send an udp message to the server containing the "AliveNotify" message
        /// </summary>
        /// <returns>NA.</returns>
        public void sendAliveNotify(string serverIPaddr, string eventToNotify)
        {
            intSendAttempts = 0;
            blSendSucess = false;
            // The loop ends at the first send that completes without an exception, or after three
            // attempts. If the third attempt also fails, the notice is dropped and the caller is
            // not told.
            while (!blSendSucess && (intSendAttempts < 3))
            {
                 try
                 {
                        // The count is raised before anything that can throw. A malformed address
                        // string therefore uses up all three attempts by failing in Parse each
                        // time.
                        intSendAttempts = intSendAttempts + 1;
                        //create an IPAddress object using the supplied IPAddress string
                        IPAddress ServerAddr = IPAddress.Parse(serverIPaddr);

                        //create a UDP socket using UdpClient class.  Why not a simple socket?
                        //because views after doing a UDP send - the server kills my socket
                        //with an ICMP message "System.Net.Sockets.SocketException: An existing connection was forcibly closed by the remote
                        //which was causing me a problem with userDispatcherForm in the dispatch application
                        // With disatincet clinet and server objects - the problem goes away
                        udpAliveNotifyClient = new UdpClient();
                        // Without this the OS refuses to connect to a broadcast address
                        udpAliveNotifyClient.EnableBroadcast = true;
            
                        //create a remote endpoint using supplied IP and ECHOPORT
                        udpAliveNotifyClient.Connect(ServerAddr,ClientServerConstants.UDPALIVENOTIFYPORT);

                        // Since Windows CE does not like the Encoding.ASCII.GetBytes(SomeString)
                        // we build a byte array from the sttring ourselves
                        // The datagram is exactly as long as the ASCII form of the notice. For
                        // example, "ALIVE" sends 5 bytes. Characters outside ASCII are sent as '?'.
                        Byte[] sendBytesBuffer = Encoding.ASCII.GetBytes(eventToNotify.ToCharArray());

                        udpAliveNotifyClient.Send(sendBytesBuffer,sendBytesBuffer.Length);           //seems to work!

                        // This is reached only when Send returned without throwing, and it ends
                        // the retry loop.
                        blSendSucess = true;
            
                 }// end try sending udp message block
                 catch(Exception)
                 {
                        // A failed attempt keeps the loop going while fewer than three attempts
                        // have been made.
                        blSendSucess = false;
                 }
                 finally
                 {
                        // Each attempt makes its own socket, so it is closed whether or not the send worked
                        if (udpAliveNotifyClient != null) udpAliveNotifyClient.Close();
                 }

        }// End while loop
        }

    }
}
