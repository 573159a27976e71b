// Stand-in for the multiplayer mod Fusion: the lobby this player is in, which the host sets.
namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>Whether this player is in a lobby.</summary>
        public static bool HasServer;
    }
}

namespace LabFusion.Voice
{
    /// <summary>This player's voice in Fusion: the host sets the microphone and what it captured.</summary>
    public static class VoiceInfo
    {
        public static bool IsMuted;
        public static bool HasMicrophone;
        /// <summary>The samples the microphone captured last, -1 to 1.</summary>
        public static float[] Captured = new float[0];
        /// <summary>Where your own voice is played back to you, or null.</summary>
        public static UnityEngine.GameObject Loopback { get; private set; }
        public static void SetLoopback(UnityEngine.GameObject at) => Loopback = at;
    }
}
