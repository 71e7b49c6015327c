// Stand-in for Mirror networking, which can't be had here: the host program starts and stops
// the server and client by setting these flags.
namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }
}
