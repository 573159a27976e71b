// Stand-in for MelonLoader: mods, loggers, preferences kept in a file, and the loader's own part
// (MelonHost), which finds a mod by its MelonInfo attribute, applies its Harmony patches and calls
// its hooks each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The author argument is dropped here, while MelonLoader keeps it as the attribute's
        /// Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, while MelonLoader keeps them as Developer and Name.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string s) => Console.WriteLine(s);
        public static void Warning(string s) => Console.WriteLine("[Warning] " + s);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string s) => MelonLogger.Msg("[" + _name + "] " + s);
            public void Warning(string s) => MelonLogger.Warning("[" + _name + "] " + s);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override string Text
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class MelonPreferences_Category
    {
        public readonly List<MelonPreferences_Entry> Entries = new();
        public string Identifier { get; internal set; }

        /// <summary>A value stored by an earlier start wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.Stored.TryGetValue(Identifier + "." + identifier, out string s))
                try { e.Text = s; } catch (FormatException) { }
            Entries.Add(e);
            return e;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
            Entries.FirstOrDefault(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;
    }

    /// <summary>Kept as Category.Entry=value lines in FilePath.</summary>
    public static class MelonPreferences
    {
        /// <summary>
        /// The file holds flat Category.Entry=value lines here, not the TOML with one table per
        /// category that MelonLoader writes.
        /// </summary>
        public static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        private static readonly List<MelonPreferences_Category> Categories = new();
        internal static readonly Dictionary<string, string> Stored = new();

        /// <summary>A new start: what is in memory goes, and the file is read again.</summary>
        internal static void Load()
        {
            Categories.Clear();
            Stored.Clear();
            if (File.Exists(FilePath))
                foreach (var l in File.ReadAllLines(FilePath).Where(l => l.Contains('=')))
                    Stored[l[..l.IndexOf('=')]] = l[(l.IndexOf('=') + 1)..];
        }

        public static MelonPreferences_Category CreateCategory(string identifier) =>
            GetCategory(identifier) ?? Add(new MelonPreferences_Category { Identifier = identifier });

        private static MelonPreferences_Category Add(MelonPreferences_Category c)
        {
            Categories.Add(c);
            return c;
        }

        public static MelonPreferences_Category GetCategory(string identifier) =>
            Categories.FirstOrDefault(c => c.Identifier == identifier);

        public static void Save()
        {
            foreach (var c in Categories)
                foreach (var e in c.Entries)
                    Stored[c.Identifier + "." + e.Identifier] = e.Text;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, Stored.Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    /// <summary>
    /// The loader's part: Start loads a mod as a new start of the game would, Frame runs one
    /// frame of its hooks and the physics, Quit ends it.
    /// </summary>
    public static class MelonHost
    {
        private static readonly List<MelonMod> Mods = new();
        private static readonly HashSet<Assembly> Patched = new();

        public static MelonMod Start(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            MelonPreferences.Load();
            BoneLib.BoneMenu.Page.Root = new BoneLib.BoneMenu.Page("Root", Color.white);
            BoneLib.Hooking.OnLevelLoaded = null;
            BoneLib.Hooking.OnLevelUnloaded = null;
            // Harmony patches stay in place across restarts within one process, so an assembly is
            // patched only on its first Start; MelonLoader starts a mod only once.
            if (Patched.Add(assembly))
                new HarmonyLib.Harmony(info.Name).PatchAll(assembly);
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mods.Clear();
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>
        /// OnFixedUpdate runs exactly once per frame here, with a step equal to dt; Unity runs it
        /// as many times as fixedDeltaTime fits into the elapsed time, which can be zero or several
        /// times in a frame.
        /// </summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Mods.ForEach(m => m.OnFixedUpdate());
            Physics.Simulate(dt);
            Mods.ForEach(m => m.OnUpdate());
            Mods.ForEach(m => m.OnLateUpdate());
        }

        public static void Quit() => Mods.ForEach(m => m.OnApplicationQuit());
    }
}
