// Stand-ins for the game's Il2Cpp types (Il2CppSLZ.Marrow, .Pool, .Warehouse, .AI), Il2CppUltEvents
// and Il2CppInterop's arrays. The host creates and sets them as the game would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppArrayBase(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppUltEvents
{
    public class UltEventHolder : Component
    {
        /// <summary>What the prefab wired to the event.</summary>
        public Action Event;
        public void Invoke() => Event?.Invoke();
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : Component
    {
        /// <summary>The pool calls this once the spawned object is placed and active.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnEvent() => gameObject.SetActive(true);

        /// <summary>Back to the pool: the object goes inactive.</summary>
        public void Despawn() => gameObject.SetActive(false);
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class CrateSpawner : Component { }
}

namespace Il2CppSLZ.Marrow.AI
{
    /// <summary>An NPC's brain, on its root above its colliders.</summary>
    public class AIBrain : Component
    {
        public readonly Health health = new();
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Health
    {
        public float max_Health = 100f, curr_Health = 100f;
        public void TAKEDAMAGE(float damage) => curr_Health = Math.Max(curr_Health - damage, 0f);
    }

    public class Hand : Component { }

    /// <summary>A controller: the host sets its input; it keeps the last rumble it was asked for.</summary>
    public class BaseController : Component
    {
        public float RumbleAmplitude, RumbleSeconds;
        public void Rumble(float amplitude, float seconds) => (RumbleAmplitude, RumbleSeconds) = (amplitude, seconds);
        public float GripForce;
        public Vector2 ThumbStick;
        public bool AButton;
        public float GetGripForce() => GripForce;
        public Vector2 GetThumbStickAxis() => ThumbStick;
        public bool GetAButton() => AButton;
    }
}
