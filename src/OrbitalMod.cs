/*
 * Registers the mod's preferences and builds its BoneMenu page, then runs each Unity update, fixed
 * update and late update through a guard that pauses all guarded work for a while after a failure.
 * World takes spawned pool objects into a pending list. On its next update it sorts the active
 * ones by name prefix into target beacons or uplink stations, and hands stations to Trucks as
 * well. Live stations are updated every frame and dropped once gone, and the talk microphone is
 * ended whenever none remain. On level unload, World.Clear empties these lists and resets the
 * other subsystems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Action = System.Action;

[assembly: MelonInfo(typeof(OrbitalStrike.OrbitalMod), "OrbitalStrike", "1.0.0", null)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace OrbitalStrike
{
    /// <summary>
    /// Mod entry point holding the preference entries, the menu wiring and the guarded dispatch of
    /// the per-frame subsystems.
    /// </summary>
    public class OrbitalMod : MelonMod
    {
        /// <summary>The animator's BeaconMode integer: aiming by hand, or locked on a beacon.</summary>
        internal enum BeaconMode { Manual, Beacon }

        /// <summary>
        /// The preference entries are null until OnInitializeMelon creates them, so they must not
        /// be read before then.
        /// </summary>
        internal static MelonPreferences_Entry<int> PrefTruckSmoothing;
        internal static MelonPreferences_Entry<bool> PrefSafety;
        internal static MelonPreferences_Entry<bool> PrefBlastHurtMe;
        internal static MelonPreferences_Entry<bool> PrefBlastPushMe;
        internal static MelonPreferences_Entry<bool> PrefBlastPushObjects;
        internal static MelonPreferences_Entry<bool> PrefBlastKillNpcs;
        internal static MelonPreferences_Entry<bool> PrefBlastHurtOthers;
        internal static MelonPreferences_Entry<float> PrefDamage;
        internal static MelonPreferences_Entry<float> PrefLaserRadius;
        internal static MelonPreferences_Entry<string> PrefTalkMic;
        internal static MelonPreferences_Entry<int> PrefLaunchSound;
        internal static MelonPreferences_Entry<float> PrefLaunchVolume;
        internal static MelonPreferences_Entry<bool> PrefLaserShake;
        internal static MelonPreferences_Entry<bool> PrefTalk;
        internal static MelonPreferences_Entry<bool> PrefHearSelf;
        internal static MelonPreferences_Entry<bool> PrefVoiceLines;

        /// <summary>
        /// The index in this array is the LaunchSound preference value, in the same order as that
        /// entry's description.
        /// </summary>
        internal static readonly string[] LaunchNames =
            { "Deep Rumble", "Distant Thunder Rumble", "Heavy Roar", "Quiet" };

        internal static void SavePrefs() => MelonPreferences.Save();

        /// <summary>
        /// The clamp keeps a hand-edited value in range: 7 shows "Quiet" (index 3) and -1 shows
        /// "Deep Rumble".
        /// </summary>
        internal static string LaunchLabel() =>
            "Launch sound: " + LaunchNames[Mathf.Clamp(PrefLaunchSound.Value, 0, LaunchNames.Length - 1)];

        /// <summary>
        /// Grows by one only when SetSafety actually changes the setting, so a value read earlier
        /// shows whether safety was switched since.
        /// </summary>
        internal static int SafetyVersion;
        private static BoolElement _safetyItem;

        /// <summary>
        /// Returns early when the value is unchanged, so no-op calls neither save nor bump
        /// SafetyVersion.
        /// </summary>
        internal static void SetSafety(bool on)
        {
            if (PrefSafety.Value == on)
                return;
            PrefSafety.Value = on;
            MelonPreferences.Save();
            SafetyVersion++;
            // The menu item exists only after OnInitializeMelon; this keeps its checkbox in step
            // when safety is changed from elsewhere.
            if (_safetyItem != null)
                _safetyItem.Value = on;
        }

        /// <summary>
        /// Before the preference exists this gives Auto; a stored value outside 0..3 is clamped, so
        /// 5 becomes 3.
        /// </summary>
        internal static TruckSmoothing Smoothing =>
            PrefTruckSmoothing == null
                ? TruckSmoothing.Auto
                : (TruckSmoothing)Mathf.Clamp(PrefTruckSmoothing.Value, 0, 3);

        /// <summary>
        /// Unscaled time until which Guard skips every guarded call.
        /// </summary>
        private static float _errorUntil;
        /// <summary>
        /// Number of caught failures so far; only the first five are logged.
        /// </summary>
        private static int _errors;

        /// <summary>
        /// Preferences are created first because every menu row below reads its current Value when
        /// it is built.
        /// </summary>
        public override void OnInitializeMelon()
        {
            MelonPreferences_Category category = MelonPreferences.CreateCategory("OrbitalStrike");
            PrefTruckSmoothing = category.CreateEntry("TruckSmoothing", 0,
                "0 = Auto (fixed body, drawn like yours), 1 = Interpolate, 2 = Off, 3 = Velocity (free body)");
            PrefSafety = category.CreateEntry("Safety", true,
                "On: no firing within 30 m of your truck or console");
            PrefBlastHurtMe = category.CreateEntry("BlastHurtsMe", false,
                "Laser and warhead can hurt or kill you");
            PrefBlastPushMe = category.CreateEntry("BlastPushesMe", false,
                "Warhead: the shockwave throws your own player");
            PrefBlastPushObjects = category.CreateEntry("BlastPushesObjects", true,
                "Warhead: the shockwave throws objects and NPCs");
            PrefBlastKillNpcs = category.CreateEntry("BlastKillsNpcs", true,
                "Laser and warhead damage NPCs");
            PrefBlastHurtOthers = category.CreateEntry("BlastHurtsOtherPlayers", true,
                "When you fire: laser and warhead damage other players through Fusion, " +
                "if the lobby allows it");
            PrefTalk = category.CreateEntry("LiveTalk", false,
                "TALK button: your voice from the sky while held, Fusion lobbies only");
            PrefHearSelf = category.CreateEntry("HearMyself", false,
                "Test: while TALK is held, your own voice comes back to you from the " +
                "satellite loudspeaker");
            PrefTalkMic = category.CreateEntry("SatelliteMicrophone", "",
                "Mic used while TALK is held. Empty = the same mic as Fusion");
            PrefLaunchSound = category.CreateEntry("LaunchSound", 0,
                "0 = Deep Rumble, 1 = Distant Thunder Rumble, 2 = Heavy Roar, 3 = Quiet");
            PrefLaunchVolume = category.CreateEntry("LaunchVolume", 100f,
                "Satellite launch sound, in percent");
            PrefLaserShake = category.CreateEntry("LaserShake", true,
                "A light view shake and controller rumble at the laser's first hit and stop, within 160 m");
            PrefDamage = category.CreateEntry("Damage", 100f,
                "Laser and warhead, 100 = lethal: everything in the beam's core or the fireball dies");
            PrefVoiceLines = category.CreateEntry("BroadcastVoiceLines", true,
                "Off: the satellite says nothing when you fire, and BROADCAST stays silent. The countdown stays");
            PrefLaserRadius = category.CreateEntry("LaserRadius", 4f,
                "Laser: metres around the beam's ground point");
            // Level unload clears the beacon, station and pending lists and resets the subsystems.
            Hooking.OnLevelUnloaded += World.Clear;
            TruckNet.Init();

            // The whole mod's menu is one top-level entry.
            Page page = Page.Root.CreatePage("Orbital Strike", new Color(0.35f, 0.75f, 1f), 0, true);
            // Kept so SetSafety can update this checkbox when safety changes outside the menu.
            _safetyItem = page.CreateBool("Safety (30 m limit)", Color.yellow, PrefSafety.Value, SetSafety);
            page.CreateBool("Damage NPCs", Color.white, PrefBlastKillNpcs.Value, v => { PrefBlastKillNpcs.Value = v; SavePrefs(); });
            page.CreateBool("Hurt other players", new Color(1f, 0.4f, 0.4f), PrefBlastHurtOthers.Value, v => { PrefBlastHurtOthers.Value = v; SavePrefs(); });
            page.CreateBool("Can hurt you", Color.white, PrefBlastHurtMe.Value, v => { PrefBlastHurtMe.Value = v; SavePrefs(); });
            page.CreateBool("Shockwave pushes me", Color.white, PrefBlastPushMe.Value, v => { PrefBlastPushMe.Value = v; SavePrefs(); });
            page.CreateBool("Shockwave pushes objects", Color.white, PrefBlastPushObjects.Value, v => { PrefBlastPushObjects.Value = v; SavePrefs(); });
            page.CreateFloat("Damage (100 = lethal)", Color.red, PrefDamage.Value, 10f, 10f, 100f,
                v => { PrefDamage.Value = v; SavePrefs(); });
            page.CreateFloat("Laser radius (m)", Color.red, PrefLaserRadius.Value, 0.5f, 1f, 15f,
                v => { PrefLaserRadius.Value = v; SavePrefs(); });
            page.CreateBool("Broadcast voice lines", Color.green, PrefVoiceLines.Value, v => { PrefVoiceLines.Value = v; SavePrefs(); });
            page.CreateBool("TALK button (live voice)", Color.green, PrefTalk.Value, v => { PrefTalk.Value = v; SavePrefs(); });
            TalkMic.Menu(page);
            // The microphone list is refreshed on each level load.
            Hooking.OnLevelLoaded += _ => TalkMic.Refresh();
            page.CreateBool("Hear myself (test)", Color.green, PrefHearSelf.Value, v => { PrefHearSelf.Value = v; SavePrefs(); });
            // Declared before assignment so the callback can capture the row and rename it after
            // it has been created.
            FunctionElement launchRow = null;
            launchRow = page.CreateFunction(LaunchLabel(), Color.cyan, () =>
            {
                // Cycles through the sounds and wraps: from 3 (Quiet), (3 + 1) % 4 gives 0.
                PrefLaunchSound.Value =
                    (PrefLaunchSound.Value + 1) % LaunchNames.Length;
                launchRow.ElementName = LaunchLabel();
                SavePrefs();
            });
            page.CreateFloat("Launch volume (%)", Color.cyan, PrefLaunchVolume.Value, 10f, 0f, 100f,
                v => { PrefLaunchVolume.Value = v; SavePrefs(); });
            page.CreateBool("Laser shake", Color.red, PrefLaserShake.Value, v => { PrefLaserShake.Value = v; SavePrefs(); });
            // The chosen enum is stored as its integer, which Smoothing clamps back to 0..3 when
            // read.
            page.CreateEnum("Truck smoothing", Color.cyan, Smoothing,
                v => { PrefTruckSmoothing.Value = Convert.ToInt32(v); MelonPreferences.Save(); });
            LoggerInstance.Msg("OrbitalStrike 1.0.0 loaded: truck driving, target beacons, " +
                "safe distance, aim on the ground, laser and warhead damage.");
        }

        /// <summary>
        /// Stops the talk microphone when the application quits.
        /// </summary>
        public override void OnApplicationQuit() => TalkMic.End();

        /// <summary>
        /// Each step has its own Guard call, but a failure in one also makes the later Guard calls
        /// in this frame return early.
        /// </summary>
        public override void OnUpdate()
        {
            Guard(ImpactShake.Update);
            Guard(World.Update);
            Guard(Trucks.Update);
        }

        public override void OnFixedUpdate() => Guard(Trucks.FixedUpdate);

        public override void OnLateUpdate()
        {
            Guard(Trucks.LateUpdate);
            Guard(ImpactShake.LateUpdate);
        }

        /// <summary>
        /// After any exception, every guarded call is skipped for 5 seconds of unscaled time,
        /// whichever subsystem threw. An exception at t = 10 stops all three update paths until t =
        /// 15. Later failures still restart the pause but are no longer logged after the fifth.
        /// </summary>
        private void Guard(Action a)
        {
            if (Time.unscaledTime < _errorUntil)
                return;
            try { a(); }
            catch (Exception e)
            {
                if (_errors++ < 5)
                    LoggerInstance.Warning("[OrbitalStrike] " + e);
                _errorUntil = Time.unscaledTime + 5f;
            }
        }
    }

    /// <summary>
    /// Tracks the mod's spawned beacons and uplink stations and drives the per-frame world
    /// subsystems.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// Holds each beacon's "Body" child, not the spawned root.
        /// </summary>
        public static readonly List<Transform> Beacons = new List<Transform>();
        private static readonly List<Station> Stations = new List<Station>();
        /// <summary>
        /// Objects reported by Seen, sorted on the next Update and then cleared.
        /// </summary>
        private static readonly List<GameObject> Pending = new List<GameObject>();

        /// <summary>
        /// A null poolee or one without a GameObject is ignored. Duplicates may be added here, and
        /// Update screens them out.
        /// </summary>
        public static void Seen(Poolee p)
        {
            GameObject go = p != null ? p.gameObject : null;
            if (go != null)
                Pending.Add(go);
        }

        /// <summary>
        /// Also ends the microphone and clears Trucks, Blast and NpcKill, so every level starts
        /// with empty state.
        /// </summary>
        public static void Clear()
        {
            Beacons.Clear();
            Stations.Clear();
            Pending.Clear();
            TalkMic.End();
            Trucks.Clear();
            Blast.Clear();
            NpcKill.Clear();
        }

        public static void Update()
        {
            if (Pending.Count > 0)
            {
                // Iterates a copy of the list. Objects that are destroyed, not yet active or not
                // matching either prefix are not retried, because the whole list is cleared
                // afterwards.
                foreach (GameObject go in Pending.ToArray())
                {
                    if (go == null || !go.activeInHierarchy)
                        continue;
                    string n = go.name;
                    if (n.StartsWith("OrbitalStrike_TargetBeacon"))
                    {
                        // Deep throws when no "Body" exists. That leaves Pending uncleared for a
                        // later retry, and Guard pauses all updates meanwhile.
                        Transform b = Deep(go.transform, "Body");
                        if (!Beacons.Contains(b))
                            Beacons.Add(b);
                    }
                    else if (n.StartsWith("OrbitalStrike_UplinkStation"))
                    {
                        // Trucks.Add is called each time the station is seen; only the Stations
                        // list is screened for duplicates here.
                        Trucks.Add(go.transform, false);
                        if (!Stations.Exists(s => s.Root == go.transform))
                            Stations.Add(new Station(go.transform));
                    }
                }
                Pending.Clear();
            }
            // Beacons that were destroyed or deactivated are dropped every frame.
            Beacons.RemoveAll(b => b == null || !b.gameObject.activeInHierarchy);
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = Stations.Count - 1; i >= 0; i--)
            {
                if (Stations[i].Gone)
                    Stations.RemoveAt(i);
                else
                    Stations[i].Update();
            }
            // Runs every frame while no station is alive, so talking stops as soon as the last
            // station goes.
            if (Stations.Count == 0)
                TalkMic.End();
            // Blast is stepped by the frame's delta time.
            Blast.UpdateAll(Time.deltaTime);
            NpcKill.Update();
        }

        /// <summary>
        /// True when t is a station root itself or lies anywhere below one, since
        /// Transform.IsChildOf also counts the transform itself; stations whose root is destroyed
        /// are skipped.
        /// </summary>
        public static bool IsOurs(Transform t)
        {
            foreach (Station s in Stations)
                if (s.Root != null && t.IsChildOf(s.Root))
                    return true;
            return false;
        }

        /// <summary>
        /// Searches root and all descendants, inactive ones included, and returns the first match
        /// in GetComponentsInChildren order. It throws instead of returning null, so callers never
        /// get a missing part.
        /// </summary>
        public static Transform Deep(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name)
                    return t;
            throw new Exception("OrbitalStrike: no " + name + " under " + root.name);
        }
    }
}
