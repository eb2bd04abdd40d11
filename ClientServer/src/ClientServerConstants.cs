namespace ClientServer
{
    /// <summary>
    /// Shared constants used by both server and client
    /// </summary>
    public class ClientServerConstants
    {
        //connection port for the TCP/IP connection
        public const int SAMPLETCPPORT = 4567;

        //Select echo port number
        public const int UDPALIVENOTIFYPORT = 4570;

        //The size of the aliveNotify datagrams
        public const int ALIVENOTIFYMESSAGESIZE = 512;

    }
}
