/*
 * Drives the mod in tests. Start wipes the previous level's objects, the preferences file, player
 * state and lobby state, loads the mod assembly through MelonHost, fires the level unload and load
 * hooks, and runs six seconds of frames. Spawn, Truck and Box place objects that the next Start
 * destroys, and Run advances time in 1/60 s frames. Menu, Row, Part and Pref look up what the mod
 * built. Every test must call Start first, and the assembly attribute keeps tests serial because
 * all of this state is static and shared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrbitalStrike.Tests
{
    /// <summary>Plays the host: starts the mod through the stand-in loader and runs its frames.</summary>
    internal static class Host
    {
        /// <summary>Every start's root menu page.</summary>
        public static readonly List<Page> Roots = new();

        /// <summary>The objects placed in the level, destroyed when the next test starts.</summary>
        public static readonly List<GameObject> Level = new();

        /// <summary>A new start, in a new level; the stored preferences go unless kept.</summary>
        public static void Start(bool keepPrefs = false)
        {
            // The previous test's objects are destroyed before the list is emptied, so the list
            // only ever tracks this start's level.
            Level.ForEach(Object.Destroy);
            Level.Clear();
            // Preferences always go to the same file under the temp folder, so a start with
            // keepPrefs reads what the previous start saved.
            MelonPreferences.FilePath = Path.Combine(Path.GetTempPath(), "orbital-tests", "prefs.cfg");
            if (!keepPrefs && File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
            LabFusion.Network.NetworkInfo.HasServer = false;
            Player.Head = null;
            Player.LeftHand = Player.RightHand = null;
            Player.LeftController = Player.RightController = null;
            Player.Health = new Il2CppSLZ.Marrow.Health();
            Player.Body = null;
            LabFusion.Network.NetworkInfo.OtherPlayers.Clear();
            // The mod is loaded only after the player and lobby are reset, so it starts with no
            // head, hands, controllers, body or other players. Each start adds its root page to
            // Roots, and LoadTests searches across all of them.
            MelonHost.Start(typeof(OrbitalMod).Assembly);
            Roots.Add(Page.Root);
            // Unload followed by load acts like a level change. The Run(6f) that follows gives the
            // mod 360 frames to settle before the test acts.
            Hooking.OnLevelUnloaded?.Invoke();
            Hooking.OnLevelLoaded?.Invoke(default);
            Run(6f);
        }

        /// <summary>
        /// The position is set before OnSpawnEvent so the mod's spawn handling sees where the
        /// object really is. The object must carry a Poolee.
        /// </summary>
        public static GameObject Spawn(GameObject go, Vector3 at)
        {
            go.transform.position = at;
            Level.Add(go);
            go.GetComponent<Poolee>().OnSpawnEvent();
            return go;
        }

        public static void Run(float seconds)
        {
            // The 1e-4 margin absorbs float drift in t. For example, Run(1f) gives exactly 60
            // frames instead of a possible 61, Run(1f/60f) gives one frame, and Run(0f) gives
            // none.
            for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f)
                MelonHost.Frame();
        }

        /// <summary>A truck spawned at the origin, and its animator.</summary>
        public static Animator Truck(out GameObject truck)
        {
            // Six frames after spawning let the mod pick up the new truck before the test drives
            // its animator.
            truck = Spawn(Prefabs.Truck(), Vector3.zero);
            Run(0.1f);
            return truck.GetComponent<Animator>();
        }

        public static GameObject Box(Vector3 at, Vector3 size, float mass = 0f)
        {
            var go = new GameObject("Box");
            Level.Add(go);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            // With mass 0 the box is a static collider. Any positive mass adds a Rigidbody with
            // that mass.
            if (mass > 0f) go.AddComponent<Rigidbody>().mass = mass;
            return go;
        }

        /// <summary>What the mod logs from here on.</summary>
        public static StringWriter Log()
        {
            var w = new StringWriter();
            // Console output is redirected to a fresh writer, which collects everything printed
            // until the next Log call.
            System.Console.SetOut(w);
            return w;
        }

        /// <summary>
        /// Part finds a descendant by name through Prefabs.Deep. On reads only activeSelf, so an
        /// inactive parent does not make it false.
        /// </summary>
        public static Transform Part(GameObject go, string name) => Prefabs.Deep(go.transform, name);
        public static bool On(GameObject go, string name) => Part(go, name).gameObject.activeSelf;

        /// <summary>
        /// Entries are read from the OrbitalStrike category, and T must match the entry's stored
        /// type.
        /// </summary>
        public static MelonPreferences_Entry<T> Pref<T>(string name) =>
            MelonPreferences.GetCategory("OrbitalStrike").GetEntry<T>(name);

        /// <summary>
        /// Single throws unless the latest root page holds exactly one element named "Orbital
        /// Strike". Row has the same rule for its name.
        /// </summary>
        public static Page Menu => (Page)Page.Root.Elements.Single(e => e.ElementName == "Orbital Strike");
        public static Element Row(Page p, string name) => p.Elements.Single(e => e.ElementName == name);
    }
}
