// Stand-in for the Mirror networking library: only whether this game instance is the host.
namespace Mirror
{
    public static class NetworkServer
    {
        /// <summary>
        /// Any code may set this here; in Mirror only the library does.
        /// </summary>
        public static bool active;
    }
}
