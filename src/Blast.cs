using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using LabFusion.Network;
using UnityEngine;

namespace OrbitalStrike
{
    /// <summary>
    /// The warhead: damage in the fireball and a shockwave that spreads out and throws what it
    /// reaches, outward and harder nearer the centre. Only the shot's owner damages and throws
    /// objects; every side's shockwave throws its own player.
    /// </summary>
    internal static class Blast
    {
        /// <summary>Metres a second the shockwave spreads, out to twice the fireball.</summary>
        private const float Speed = 150f;
        /// <summary>Speed in m/s given at the centre, falling to nothing at the wave's end.</summary>
        private const float Throw = 30f;

        private sealed class Wave
        {
            public Vector3 At;
            public float Reach, Reached;
            public bool Mine, MeThrown;
            public readonly HashSet<Rigidbody> Thrown = new();
        }

        private static readonly List<Wave> Waves = new();

        public static void Start(Vector3 at, float radius, bool mine)
        {
            BlastSound.Play(at);
            if (mine) Hit(at, radius);
            Waves.Add(new Wave { At = at, Reach = radius * 2f, Mine = mine });
        }

        /// <summary>
        /// Everything within radius takes the Damage share of a lethal hit: NPCs through NpcKill,
        /// you, and other players through BlastNet, as the preferences allow. The truck is never hit.
        /// </summary>
        public static void Hit(Vector3 at, float radius)
        {
            float share = OrbitalMod.PrefDamage.Value / 100f;
            if (OrbitalMod.PrefBlastKillNpcs.Value)
                foreach (var c in Physics.OverlapSphere(at, radius))
                {
                    var brain = c.GetComponentInParent<AIBrain>();
                    if (brain != null && !World.IsOurs(c.transform)) NpcKill.Add(brain, share);
                }
            if (OrbitalMod.PrefBlastHurtMe.Value && Player.Head != null
                && Vector3.Distance(Player.Head.position, at) <= radius)
                Player.Health.TAKEDAMAGE(Player.Health.max_Health * share);
            if (OrbitalMod.PrefBlastHurtOthers.Value) BlastNet.Hurt(at, radius, share);
        }

        public static void UpdateAll(float dt)
        {
            foreach (var w in Waves)
            {
                w.Reached = Mathf.Min(w.Reached + Speed * dt, w.Reach);
                if (w.Mine && OrbitalMod.PrefBlastPushObjects.Value)
                    foreach (var c in Physics.OverlapSphere(w.At, w.Reached))
                    {
                        var b = c.attachedRigidbody;
                        if (b != null && !b.isKinematic && !World.IsOurs(b.transform) && w.Thrown.Add(b))
                            Push(b, w);
                    }
                var me = Player.Body;
                if (OrbitalMod.PrefBlastPushMe.Value && !w.MeThrown && me != null
                    && Vector3.Distance(me.position, w.At) <= w.Reached)
                {
                    w.MeThrown = true;
                    Push(me, w);
                }
            }
            Waves.RemoveAll(w => w.Reached >= w.Reach);
        }

        private static void Push(Rigidbody b, Wave w)
        {
            var d = b.position - w.At;
            float k = Throw * (1f - Mathf.Clamp01(d.magnitude / w.Reach));
            b.AddForce((d.normalized + Vector3.up * 0.5f) * k, ForceMode.VelocityChange);
        }

        public static void Clear() => Waves.Clear();
    }

    internal static class BlastNet
    {
        public static bool InLobby => NetworkInfo.HasServer;

        /// <summary>Sends the hit to each other player in reach, if the lobby allows player damage.</summary>
        public static void Hurt(Vector3 at, float radius, float share)
        {
            if (!InLobby || !NetworkInfo.PlayerDamage) return;
            foreach (var p in NetworkInfo.OtherPlayers)
                if (Vector3.Distance(p.Position, at) <= radius)
                    NetworkInfo.SendDamage(p, p.Health.max_Health * share);
        }
    }

    /// <summary>The warhead's boom, made in code: low rumbling noise that dies away over 2 s.</summary>
    internal static class BlastSound
    {
        private const int Rate = 22050;
        private static AudioClip _boom;

        public static void Warm()
        {
            if (_boom != null) return;
            var data = new float[Rate * 2];
            var rnd = new System.Random(1);
            float low = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                low += ((float)rnd.NextDouble() * 2f - 1f - low) * 0.05f;
                data[i] = Mathf.Clamp(low * 4f, -1f, 1f) * Mathf.Exp(-i / (Rate * 0.4f));
            }
            _boom = AudioClip.Create("OrbitalStrike_Boom", data.Length, 1, Rate, false);
            _boom.SetData(data, 0);
        }

        public static void Play(Vector3 at)
        {
            Warm();
            AudioSource.PlayClipAtPoint(_boom, at, 1f);
        }
    }

    /// <summary>
    /// NPCs hit this frame, each once however many of its colliders were hit; the damage lands in
    /// Update, after the blasts have moved.
    /// </summary>
    internal static class NpcKill
    {
        private static readonly Dictionary<AIBrain, float> Hits = new();

        public static void Add(AIBrain brain, float share) =>
            Hits[brain] = Mathf.Max(share, Hits.GetValueOrDefault(brain));

        public static void Update()
        {
            foreach (var kv in Hits)
                if (kv.Key != null) kv.Key.health.TAKEDAMAGE(kv.Key.health.max_Health * kv.Value);
            Hits.Clear();
        }

        public static void Clear() => Hits.Clear();
    }

    /// <summary>The beam: burns its core every half second while on, and shows Burn.</summary>
    internal sealed class Laser
    {
        private const float Tick = 0.5f;
        public GameObject Burn;
        private bool _on;
        private float _next;

        public void Begin()
        {
            _on = true;
            _next = 0f;
        }

        public void Step(Vector3 at)
        {
            if (Time.time < _next) return;
            _next = Time.time + Tick;
            Blast.Hit(at, OrbitalMod.PrefLaserRadius.Value);
        }

        public void End() => _on = false;

        public void Update()
        {
            if (Burn.activeSelf != _on) Burn.SetActive(_on);
        }
    }
}
