using UnityEngine;

namespace OrbitalStrike
{
    internal static class Blast
    {
        public static void Start(Vector3 at, float radius, bool mine) { }
        public static void UpdateAll(float dt) { }
        public static void Clear() { }
    }

    internal static class BlastNet
    {
        public static bool InLobby => LabFusion.Network.NetworkInfo.HasServer;
    }

    internal static class BlastSound
    {
        public static void Warm() { }
    }

    internal static class NpcKill
    {
        public static void Update() { }
        public static void Clear() { }
    }

    internal sealed class Laser
    {
        public GameObject Burn;
        public void Begin() { }
        public void Step(Vector3 at) { }
        public void End() { }
        public void Update() { }
    }
}
