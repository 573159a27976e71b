// Stand-in for the multiplayer mod Fusion: the lobby this player is in, which the host sets,
// messages to the other players, and this player's voice.
using System;
using System.Collections.Generic;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>Whether this player is in a lobby.</summary>
        public static bool HasServer;
        /// <summary>Whether the lobby lets players damage each other.</summary>
        public static bool PlayerDamage;
        public static readonly List<NetworkPlayer> OtherPlayers = new();
        /// <summary>Damage sent to a player lands on that player's health there.</summary>
        public static void SendDamage(NetworkPlayer player, float damage) => player.Health.TAKEDAMAGE(damage);
    }

    public sealed class NetworkPlayer
    {
        public UnityEngine.Vector3 Position;
        public readonly Il2CppSLZ.Marrow.Health Health = new();
    }

    /// <summary>
    /// A mod's messages: Send keeps what this player sent to the others; Receive is the host
    /// handing in one from another player, to the handler registered for its tag.
    /// </summary>
    public static class ModuleMessages
    {
        public static readonly List<(string Tag, byte[] Data)> Sent = new();
        private static readonly Dictionary<string, Action<byte[]>> Handlers = new();
        public static void Register(string tag, Action<byte[]> handler) => Handlers[tag] = handler;
        public static void Send(string tag, byte[] data) => Sent.Add((tag, data));
        public static void Receive(string tag, byte[] data) => Handlers[tag](data);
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
