// Stand-in for the multiplayer mod Fusion: the lobby this player is in, which the host sets.
namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>Whether this player is in a lobby.</summary>
        public static bool HasServer;
    }
}
