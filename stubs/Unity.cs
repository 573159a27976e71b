// Stand-in for the Unity engine: objects in a hierarchy, components, an animator, rigid bodies
// that Physics.Simulate moves by their velocity, box colliders for ray and sphere queries, audio
// and time. The host (the stand-in loader, a test or the example) sets what the engine would.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        internal bool Destroyed;
        public virtual string name { get; set; } = "";

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) =>
            a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object b && this == b;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            // Destroying a component here destroys its whole object and all its children at once;
            // Unity destroys only that component, and not until the end of the current frame.
            if (o is Component c) o = c.gameObject;
            foreach (var t in ((GameObject)o).transform.GetComponentsInChildren<Transform>(true))
                foreach (var k in t.gameObject.Components.Append<Object>(t.gameObject)) k.Destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => activeSelf = on;
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }
        public T GetComponent<T>() => transform.GetComponent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.Components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T c) return c;
            return default;
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) =>
            new(Below(transform).Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray());
        private static IEnumerable<Transform> Below(Transform t) =>
            t.Children.SelectMany(Below).Prepend(t);
    }

    /// <summary>Scale is kept but not applied: positions and rotations compose through parents.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);
        public Transform root => parent == null ? this : parent.root;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 at = position;
            Quaternion r = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = at; rotation = r; }
        }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }
        /// <summary>
        /// Only a direct child with exactly this name is found; Unity also follows a path of names
        /// separated by '/'.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator *(float k, Vector3 a) => a * k;
        public static Vector3 operator /(Vector3 a, float k) => new(a.x / k, a.y / k, a.z / k);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public record struct Vector2(float x, float y)
    {
        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        /// <summary>Degrees, applied z, then x, then y, as the engine does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        private static Quaternion Axis(float deg, float ax, float ay, float az)
        {
            float h = deg * MathF.PI / 360f, s = MathF.Sin(h);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h));
        }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
            var q = new Quaternion(a.x + (d * b.x - a.x) * t, a.y + (d * b.y - a.y) * t,
                a.z + (d * b.z - a.z) * t, a.w + (d * b.w - a.w) * t);
            float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float a, float b, float d) => MathF.Abs(b - a) <= d ? b : a + MathF.Sign(b - a) * d;
        public static float Exp(float v) => MathF.Exp(v);
        public static float Abs(float v) => MathF.Abs(v);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Sin(float v) => MathF.Sin(v);
    }

    /// <summary>The host advances the clocks.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Microphone
    {
        /// <summary>The plugged-in devices, set by the host.</summary>
        public static string[] devices { get; set; } = Array.Empty<string>();
        /// <summary>
        /// This does nothing here; Unity stops the device's recording.
        /// </summary>
        public static void End(string deviceName) { }
    }

    public struct AnimatorStateInfo
    {
        private readonly string _name;
        public AnimatorStateInfo(string name) => _name = name;
        /// <summary>
        /// Only the bare state name matches here; Unity also matches the layer-qualified path.
        /// </summary>
        public bool IsName(string n) => n == _name;
    }

    /// <summary>Int, bool and trigger parameters; the current state is the one the host last played.</summary>
    public class Animator : Component
    {
        private readonly Dictionary<string, int> _p = new();
        private string _state = "";
        public void Play(string stateName) => _state = stateName;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new(_state);
        public int GetInteger(string n) => _p.GetValueOrDefault(n);
        public void SetInteger(string n, int v) => _p[n] = v;
        public bool GetBool(string n) => _p.GetValueOrDefault(n) != 0;
        public void SetBool(string n, bool v) => _p[n] = v ? 1 : 0;
        /// <summary>
        /// A trigger stays set until ResetTrigger, because no transitions run here to consume it as
        /// Unity's would.
        /// </summary>
        public void SetTrigger(string n) => _p[n] = 1;
        public void ResetTrigger(string n) => _p[n] = 0;
    }

    public enum ForceMode { Force, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new();
        public Rigidbody() => All.Add(this);
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The body moves at once here, even a kinematic one; Unity carries out a MovePosition
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            // Velocity changes at the moment of the call here; Unity applies added forces during
            // the next physics step, and it also has an Acceleration mode that this enum lacks.
            velocity += mode == ForceMode.VelocityChange ? f
                : mode == ForceMode.Impulse ? f / mass : f * Time.fixedDeltaTime / mass;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        public Collider() => All.Add(this);
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    /// <summary>A box around center, size wide, turning with its transform.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(1f, 1f, 1f);
        /// <summary>
        /// The box is never scaled here, since Transform applies no scale; Unity scales the box by
        /// its object's scale.
        /// </summary>
        internal Vector3 Local(Vector3 p) => transform.InverseTransformPoint(p) - center;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q) =>
            Collider.All.OfType<BoxCollider>().Where(c => c != null && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Fills results with the boxes the ray enters within maxDistance; returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            direction = direction.normalized;
            foreach (var b in Boxes(layerMask, queryTriggerInteraction))
            {
                if (n == results.Length) break;
                Vector3 o = b.Local(origin), d = b.transform.InverseTransformDirection(direction);
                float near = 0f, far = maxDistance;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float h = (i == 0 ? b.size.x : i == 1 ? b.size.y : b.size.z) / 2f;
                    if (MathF.Abs(di) < 1e-6f) { miss = MathF.Abs(oi) > h; continue; }
                    float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                    near = MathF.Max(near, MathF.Min(t1, t2));
                    far = MathF.Min(far, MathF.Max(t1, t2));
                    miss = near > far;
                }
                // near starts at 0, so an origin already inside a box gives a hit at distance 0;
                // Unity does not report a collider that contains the ray's origin.
                if (!miss)
                    results[n++] = new RaycastHit { collider = b, point = origin + direction * near, distance = near };
            }
            return n;
        }

        /// <summary>The boxes that reach within radius of position.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius)
        {
            // Only active box colliders count here, on every layer and never triggers; Unity's
            // default call takes every collider shape and, unless queriesHitTriggers is off,
            // triggers too.
            return new(Boxes(~0, QueryTriggerInteraction.Ignore).Where(b =>
            {
                var p = b.Local(position);
                var s = b.size / 2f;
                var out_ = new Vector3(MathF.Max(MathF.Abs(p.x) - s.x, 0f), MathF.Max(MathF.Abs(p.y) - s.y, 0f),
                    MathF.Max(MathF.Abs(p.z) - s.z, 0f));
                return out_.sqrMagnitude <= radius * radius;
            }).ToArray<Collider>());
        }

        /// <summary>Moves every free body by its velocity over one step.</summary>
        public static void Simulate(float step)
        {
            // No gravity, drag or collision runs here: a body keeps its velocity and passes
            // through colliders, unlike in Unity.
            foreach (var r in Rigidbody.All.Where(r => r != null && !r.isKinematic && r.gameObject.activeInHierarchy))
                r.position += r.velocity * step;
        }
    }

    public class AudioClip : Object
    {
        public float[] Samples { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, Samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, Samples, offsetSamples, data.Length);
            return true;
        }
    }

    public class AudioSource : Component
    {
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }

        /// <summary>Plays the clip from a new object at the point, as the engine does.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            // The object is neither played nor destroyed here; Unity plays the clip and destroys
            // the object once the clip ends.
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.volume = volume;
        }
    }
}
