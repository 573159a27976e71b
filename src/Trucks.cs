using System.Collections.Generic;
using System.IO;
using LabFusion.Network;
using UnityEngine;

namespace OrbitalStrike
{
    /// <summary>How a truck driven by another player follows the poses that arrive.</summary>
    public enum TruckSmoothing { Auto, Interpolate, Off, Velocity }

    /// <summary>
    /// Every truck, known on every side by its order of spawning. A truck this player's physics
    /// moves is this player's and its pose goes out; one whose poses arrive follows them.
    /// </summary>
    internal static class Trucks
    {
        private const float SendEvery = 0.15f;
        /// <summary>Speed in m/s above which a truck counts as moving.</summary>
        private const float Moving = 0.05f;
        /// <summary>Seconds without a pose after which a driven truck is this player's again.</summary>
        private const float Silence = 2f;

        private sealed class Truck
        {
            public int Id;
            public Transform Root;
            public Rigidbody Body;
            public bool Remote, WasKinematic;
            public RigidbodyInterpolation WasInterpolation;
            public float NextSend, PoseAt, Span;
            public Vector3 From, To, Velocity;
            public Quaternion FromRotation, ToRotation;
        }

        private static readonly List<Truck> All = new();
        private static int _spawned;

        /// <summary>Remote: driven from elsewhere. A root already known is left as it is.</summary>
        public static void Add(Transform root, bool remote)
        {
            if (All.Exists(t => t.Root == root)) return;
            var b = root.GetComponent<Rigidbody>();
            All.Add(new Truck { Id = _spawned++, Root = root, Body = b, Remote = remote,
                WasKinematic = b.isKinematic, WasInterpolation = b.interpolation });
        }

        public static void Clear()
        {
            All.Clear();
            _spawned = 0;
        }

        public static void Update()
        {
            All.RemoveAll(t => t.Root == null);
            foreach (var t in All)
            {
                if (t.Remote)
                {
                    if (Time.time - t.PoseAt > Silence) Free(t);
                }
                else if (TruckNet.InLobby && Time.time >= t.NextSend && t.Body.velocity.magnitude > Moving)
                {
                    t.NextSend = Time.time + SendEvery;
                    TruckNet.Send(t.Id, t.Body.position, t.Body.rotation, t.Body.velocity);
                }
            }
        }

        private static void Free(Truck t)
        {
            t.Remote = false;
            t.Body.isKinematic = t.WasKinematic;
            t.Body.interpolation = t.WasInterpolation;
        }

        /// <summary>A pose from another player: the truck follows it as Smoothing says.</summary>
        public static void Receive(int id, Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            var t = All.Find(x => x.Id == id);
            if (t == null) return;
            var mode = OrbitalMod.Smoothing;
            t.Span = t.Remote ? Mathf.Max(Time.time - t.PoseAt, 0.01f) : SendEvery;
            t.Remote = true;
            t.PoseAt = Time.time;
            t.From = t.Root.position;
            t.FromRotation = t.Root.rotation;
            t.To = position;
            t.ToRotation = rotation;
            t.Velocity = velocity;
            t.Body.isKinematic = mode != TruckSmoothing.Velocity;
            t.Body.interpolation = mode == TruckSmoothing.Auto ? RigidbodyInterpolation.Interpolate : t.WasInterpolation;
            if (mode == TruckSmoothing.Off)
            {
                t.Root.position = position;
                t.Root.rotation = rotation;
            }
        }

        public static void FixedUpdate()
        {
            foreach (var t in All)
            {
                if (!t.Remote) continue;
                if (OrbitalMod.Smoothing == TruckSmoothing.Auto)
                {
                    t.Body.MovePosition(t.To);
                    t.Body.MoveRotation(t.ToRotation);
                }
                else if (OrbitalMod.Smoothing == TruckSmoothing.Velocity)
                {
                    // Steers toward the pose, closing the gap in about a quarter of a second.
                    t.Body.velocity = t.Velocity + (t.To - t.Body.position) * 4f;
                    t.Body.rotation = Quaternion.Lerp(t.Body.rotation, t.ToRotation, 0.2f);
                }
            }
        }

        public static void LateUpdate()
        {
            foreach (var t in All)
            {
                if (!t.Remote || OrbitalMod.Smoothing != TruckSmoothing.Interpolate) continue;
                float k = (Time.time - t.PoseAt) / t.Span;
                t.Root.position = Vector3.Lerp(t.From, t.To, k);
                t.Root.rotation = Quaternion.Lerp(t.FromRotation, t.ToRotation, k);
            }
        }
    }

    /// <summary>The trucks' poses over Fusion.</summary>
    internal static class TruckNet
    {
        private const string Tag = "OrbitalStrike.TruckPose";
        private static bool _registered;

        public static bool InLobby => NetworkInfo.HasServer;

        public static void Init()
        {
            if (_registered) return;
            _registered = true;
            ModuleMessages.Register(Tag, Read);
        }

        public static void Send(int id, Vector3 p, Quaternion r, Vector3 v)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(id);
            foreach (float f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, v.x, v.y, v.z }) w.Write(f);
            ModuleMessages.Send(Tag, m.ToArray());
        }

        private static void Read(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            int id = r.ReadInt32();
            float F() => r.ReadSingle();
            Trucks.Receive(id, new Vector3(F(), F(), F()), new Quaternion(F(), F(), F(), F()), new Vector3(F(), F(), F()));
        }
    }
}
