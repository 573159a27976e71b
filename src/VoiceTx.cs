using UnityEngine;

namespace OrbitalStrike
{
    internal static class VoiceTx
    {
        public struct State
        {
            public float Level;
            public bool Sending, Muted, CanTalk;
        }

        public static State Read() => default;
        public static bool HearSelf(Transform root, GameObject voiceOut, bool on) => false;
    }
}
