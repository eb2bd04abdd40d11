using System;
using System.Net;                   //for accessing Dns
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ClientServer
{
    /// <summary>
    /// TcpUdpServer : opens a TCP/IP connection using a TcpListener,
    /// and a UDP/IP connection to detect UDP notify messages
    /// </summary>
    public class TcpUdpServer : TcpListener
    {
        private Socket    udpNotifySocket;
        private Thread udpAliveThread;
        public String AlivedataReceivedUcp;
        public int udpAliveNotifyBytesReceived;
        public   int S = 1;
        public bool alreadyTalking = false;
        public bool alreadyChating = false;



        /// <summary>
        /// Constructor - Listens on the sample TCP port
        /// </summary>
        public TcpUdpServer() :
            base(ClientServerConstants.SAMPLETCPPORT)
        {
        }

        /// <summary>
        /// start_AliveServers. Starts the UDP listener thread
        /// </summary>
        public void start_Aliveservers()
        {
            try
            {
                // Receiving runs on its own thread because ReceiveFrom blocks. start_Aliveservers
                // returns at once, and any failure to start the thread is ignored. The socket is
                // made here, so that a stop right after this start finds it and closes it.
                //Create the udp notify receive socket.
                udpNotifySocket = new Socket(AddressFamily.InterNetwork,
                                SocketType.Dgram,ProtocolType.Udp);
                udpAliveThread = new Thread(new ThreadStart(receiveAliveNotify));
                udpAliveThread.Start();
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// stop_Aliveservers. Closes the UDP listener port
        /// and destroys the UDP listener thread
        /// </summary>
        public void stop_Aliveservers()
        {
            try
            {
                // Closing the socket makes the blocked ReceiveFrom throw a SocketException, which
                // ends the receive loop and its thread. The socket is still null if the server was
                // never started.
                if (udpNotifySocket != null) udpNotifySocket.Close();
                udpAliveThread = null;
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Starts UDP listener. Note does not return unless
        /// there is a casltes thrown by teh runtime - eg SocketException
        /// from callng aove sttop_aliveServers
        /// </summary>
        public void receiveAliveNotify()
        {
            try
            {
                //create an endpoint on the current host is on with the echo port number
                IPHostEntry IPHost = Dns.GetHostByName(Dns.GetHostName());
                // The socket binds to any address of this host, so that notices sent to a
                // broadcast address are received too.
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any,
                                                     ClientServerConstants.UDPALIVENOTIFYPORT);
                //Bind the endpoint to the receive socket
                udpNotifySocket.Bind(endPoint);

                //the udp socket receive loop
                do
                {
                    byte[] aliveNotifyBytes = new byte[ClientServerConstants.ALIVENOTIFYMESSAGESIZE];
                    //Another endpoint to test the endpoints
                    // ReceiveFrom overwrites this with the sender's address. The starting value
                    // only gives it the required type.
                    EndPoint senderEpEndPoint = new IPEndPoint(IPHost.AddressList[0],
                                                               ClientServerConstants.UDPALIVENOTIFYPORT);

                    //Recieve the data
                    int BytesReceivedUdp = udpNotifySocket.ReceiveFrom(aliveNotifyBytes, ref senderEpEndPoint);
                    // Wait until the reader has taken the previous datagram and set the count back
                    // to 0, so that none is overwritten. stop_Aliveservers ends the wait.
                    while (this.udpAliveNotifyBytesReceived > 0 && udpAliveThread != null)
                    {
                        Thread.Sleep(1);
                    }
                    // P and V bracket the updates of both public fields, with S starting at 1, so
                    // a reader using the same pair sees the byte count and the text from the same
                    // datagram.
                    P();
                    this.udpAliveNotifyBytesReceived = BytesReceivedUdp;

                    //Write the data
                    // The text is decoded from the whole 512-byte buffer rather than from the
                    // bytes received. A 5-byte notice is therefore followed by 507 NUL characters,
                    // and a datagram longer than 512 bytes is cut off.
                    this.AlivedataReceivedUcp = Encoding.ASCII.GetString(aliveNotifyBytes, 0, aliveNotifyBytes.Length);
                    V();

                }  //end of do loop
                while (udpAliveThread != null);
            }//end of try
            catch (SocketException) // exception thrown if udp 'alivenotify' socket is closed
            {                          // via netowrk disconnect, or by mannually close of socket.
                // The socket listening thread us teminated
            }
            catch (ObjectDisposedException) // the socket was closed before Bind or ReceiveFrom was entered
            {
            }

        }//end of receiveAliveNotify

           
        /// <summary>
        /// Mark talking status as true
        /// </summary>
        public void  OnCallInitiation()
        {
            this.alreadyTalking = true;
        }

        /// <summary>
        /// Mark talking status as false;
        /// </summary>
        public void OnCallEnding()
        {
            this.alreadyTalking = false;
        }

        /// <summary>
        /// P waits while S is zero or below and then takes the single unit. V returns it, so every
        /// call to P must be matched by one call to V.
        /// </summary>
        public void P()
        {
            int s;
            do
            {
                // S is read afresh each time, and taken only if no other caller took it meanwhile
                s = Volatile.Read(ref S);
            } while (s <= 0 || Interlocked.CompareExchange(ref S, s - 1, s) != s);
        }

        public void V()
        {
            Interlocked.Increment(ref S);
        }
    }
}
