using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace OrbitalStrike
{
    /// <summary>
    /// The laser's light view shake and controller rumble, within 160 m. LateUpdate moves the head
    /// by the shake; Update takes that offset back first, so the rest of the frame reads the true
    /// head.
    /// </summary>
    internal static class ImpactShake
    {
        private const float Reach = 160f;
        private static float _strength, _length, _until;
        private static Transform _moved;
        private static Vector3 _offset;

        public static void Big(Vector3 at) => Shake(at, 0.04f, 0.4f);

        public static void Pulse(Vector3 at) => Shake(at, 0.015f, 0.2f);

        private static void Shake(Vector3 at, float strength, float seconds)
        {
            if (!OrbitalMod.PrefLaserShake.Value || Player.Head == null
                || Vector3.Distance(Player.Head.position, at) >= Reach)
                return;
            _strength = strength;
            _length = seconds;
            _until = Time.time + seconds;
            Rumble(Player.LeftController, strength * 20f, seconds);
            Rumble(Player.RightController, strength * 20f, seconds);
        }

        private static void Rumble(BaseController c, float amplitude, float seconds)
        {
            if (c != null) c.Rumble(amplitude, seconds);
        }

        public static void Update()
        {
            if (_moved != null) _moved.position -= _offset;
            _moved = null;
        }

        public static void LateUpdate()
        {
            var head = Player.Head;
            float left = _until - Time.time;
            if (head == null || left <= 0f) return;
            // Fades out over the shake's length.
            float k = _strength * left / _length, t = Time.time * 60f;
            _offset = new Vector3(Mathf.Sin(t * 1.3f), Mathf.Sin(t * 1.7f + 1f), Mathf.Sin(t * 1.1f + 2f)) * k;
            head.position += _offset;
            _moved = head;
        }
    }
}
