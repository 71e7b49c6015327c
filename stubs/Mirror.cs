// Stand-in for Mirror networking, which can't be had here: the host program starts and stops
// the server and client by setting these flags, and a host's own client gets the local connection.
namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }

        public static NetworkConnectionToClient localConnection { get; set; }
    }

    public class NetworkConnectionToClient
    {
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }
}
