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

        /// <summary>A new start, in a new level; the stored preferences go unless kept.</summary>
        public static void Start(bool keepPrefs = false)
        {
            MelonPreferences.FilePath = Path.Combine(Path.GetTempPath(), "orbital-tests", "prefs.cfg");
            if (!keepPrefs && File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
            LabFusion.Network.NetworkInfo.HasServer = false;
            MelonHost.Start(typeof(OrbitalMod).Assembly);
            Roots.Add(Page.Root);
            Hooking.OnLevelUnloaded?.Invoke();
            Hooking.OnLevelLoaded?.Invoke(default);
            Run(6f);
        }

        public static GameObject Spawn(GameObject go, Vector3 at)
        {
            go.transform.position = at;
            go.GetComponent<Poolee>().OnSpawnEvent();
            return go;
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f)
                MelonHost.Frame();
        }

        public static Transform Part(GameObject go, string name) => Prefabs.Deep(go.transform, name);
        public static bool On(GameObject go, string name) => Part(go, name).gameObject.activeSelf;

        public static MelonPreferences_Entry<T> Pref<T>(string name) =>
            MelonPreferences.GetCategory("OrbitalStrike").GetEntry<T>(name);

        public static Page Menu => (Page)Page.Root.Elements.Single(e => e.ElementName == "Orbital Strike");
        public static Element Row(Page p, string name) => p.Elements.Single(e => e.ElementName == name);
    }
}
