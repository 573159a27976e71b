using UnityEngine;

namespace OrbitalStrike
{
    internal static class ImpactShake
    {
        public static void Big(Vector3 at) { }
        public static void Pulse(Vector3 at) { }
        public static void Update() { }
        public static void LateUpdate() { }
    }
}
