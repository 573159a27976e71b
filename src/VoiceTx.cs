using System.Linq;
using LabFusion.Voice;
using UnityEngine;

namespace OrbitalStrike
{
    /// <summary>Your Fusion voice as the TALK panel shows it, and hearing it from the truck.</summary>
    internal static class VoiceTx
    {
        /// <summary>Below this level the microphone counts as quiet and nothing goes out.</summary>
        private const float Quiet = 0.02f;

        public struct State
        {
            public float Level;
            public bool Sending, Muted, CanTalk;
        }

        public static State Read()
        {
            var s = new State { Muted = VoiceInfo.IsMuted, CanTalk = VoiceInfo.HasMicrophone };
            if (s.CanTalk)
                s.Level = Mathf.Clamp01(VoiceInfo.Captured.Select(Mathf.Abs).DefaultIfEmpty(0f).Max());
            s.Sending = s.CanTalk && !s.Muted && s.Level > Quiet;
            return s;
        }

        /// <summary>
        /// Plays your own voice back from voiceOut, or stops it. Returns false when it can't be
        /// heard: there is no microphone.
        /// </summary>
        public static bool HearSelf(Transform root, GameObject voiceOut, bool on)
        {
            if (on && !VoiceInfo.HasMicrophone) return false;
            VoiceInfo.SetLoopback(on ? voiceOut : null);
            return true;
        }
    }
}
