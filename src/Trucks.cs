using UnityEngine;

namespace OrbitalStrike
{
    /// <summary>How a truck driven by another player follows the poses that arrive.</summary>
    public enum TruckSmoothing { Auto, Interpolate, Off, Velocity }

    internal static class Trucks
    {
        public static void Add(Transform root, bool remote) { }
        public static void Update() { }
        public static void FixedUpdate() { }
        public static void LateUpdate() { }
        public static void Clear() { }
    }

    internal static class TruckNet
    {
        public static bool InLobby => LabFusion.Network.NetworkInfo.HasServer;
        public static void Init() { }
    }
}
