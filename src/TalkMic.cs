using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace OrbitalStrike
{
    /// <summary>
    /// The truck's own comms mic, separate from Fusion's. The TALK button switches Fusion to this
    /// one while it is on the air, and hands the player back to their own when it isn't.
    /// </summary>
    internal static class TalkMic
    {
        /// <summary>
        /// These must match Fusion's preference names exactly. Without that entry, no switch
        /// happens.
        /// </summary>
        private const string Category = "BONELAB Fusion";
        private const string Setting = "Input Device";
        private const string SameAsFusion = "Same as Fusion mic";
        private static BoneLib.BoneMenu.Page _page;
        private static readonly Dictionary<string, FunctionElement> Rows = new();
        /// <summary>
        /// _restore holds Fusion's mic from before the switch. _using is non-null only while
        /// switched.
        /// </summary>
        private static string _restore, _using;

        /// <summary>Whether the satellite mic is in use.</summary>
        public static bool Active => _using != null;
        public static string Current => _using ?? "Fusion's mic";

        /// <summary>
        /// The empty row means the TALK button uses whichever mic Fusion has.
        /// </summary>
        public static void Menu(BoneLib.BoneMenu.Page parent)
        {
            _page = parent.CreatePage("Satellite microphone", Color.green);
            _page.CreateFunction("Refresh list", Color.gray, Refresh);
            // The empty value means Fusion's mic, and Begin does nothing for it.
            Row(SameAsFusion, "");
            Refresh();
        }

        public static void Refresh()
        {
            try { foreach (var d in Microphone.devices) Row(d, d); Marks(); }
            catch (System.Exception e) { MelonLogger.Warning("[OrbitalStrike] can't list microphones: " + e.Message); }
        }

        private static void Row(string label, string value)
        {
            // Keyed by device name, so Refresh adds only new devices. Rows for unplugged devices
            // stay.
            if (Rows.ContainsKey(value)) return;
            Rows[value] = _page.CreateFunction(label, Color.white, () =>
            {
                OrbitalMod.PrefTalkMic.Value = value;
                MelonPreferences.Save();
                Marks();
                MelonLogger.Msg("[OrbitalStrike] Satellite microphone: " + label);
            });
        }

        private static void Marks()
        {
            string cur = OrbitalMod.PrefTalkMic.Value;
            foreach (var kv in Rows)
            {
                string name = kv.Key.Length == 0 ? SameAsFusion : kv.Key;
                kv.Value.ElementName = (kv.Key == cur ? "> " : "") + name;
                kv.Value.ElementColor = kv.Key == cur ? Color.green : Color.white;
            }
        }

        /// <summary>
        /// Fusion keeps its chosen mic in its own preferences, in a category called
        /// "BONELAB Fusion", so that is where this looks for it.
        /// </summary>
        private static MelonPreferences_Entry<string> Entry() =>
            MelonPreferences.GetCategory(Category)?.GetEntry<string>(Setting);

        /// <summary>
        /// Puts the satellite's mic in while the truck is on the air, and the setting is handed
        /// back when the talk button is off.
        /// </summary>
        public static void Begin()
        {
            // Called every frame while on the air, so after the first switch this returns at once.
            if (_using != null) return;
            string want = OrbitalMod.PrefTalkMic.Value;
            if (string.IsNullOrEmpty(want)) return;
            try
            {
                var e = Entry();
                if (e == null) return;
                // Nothing switches and _using stays null, so End does nothing later.
                if (e.Value == want) return;                       // it already is
                bool found = false;
                foreach (var d in Microphone.devices)
                    if (d == want) found = true;
                if (!found) { MelonLogger.Warning("[OrbitalStrike] Satellite microphone not found: " + want + ". Using Fusion's mic."); return; }
                _restore = e.Value;
                // Fusion's current device is released before the entry changes.
                Microphone.End(_restore);                          // let go of Fusion's mic first
                e.Value = want;
                _using = want;
                MelonLogger.Msg("[OrbitalStrike] TALK mic: " + want);
            }
            catch (System.Exception ex) { MelonLogger.Warning("[OrbitalStrike] couldn't switch the mic: " + ex.Message); }
        }

        public static void End()
        {
            if (_using == null) return;
            string want = _using;
            // Cleared before the try, so a failure below isn't retried every frame.
            _using = null;
            try
            {
                var e = Entry();
                if (e == null) return;
                Microphone.End(want);                              // stop recording the truck's mic
                e.Value = _restore;                                // Fusion's own from here on
                MelonLogger.Msg("[OrbitalStrike] TALK mic: back to Fusion's mic");
            }
            catch (System.Exception ex) { MelonLogger.Warning("[OrbitalStrike] couldn't switch the mic back: " + ex.Message); }
        }
    }
}
