// Blank placeholders for the game's two prefabs, the truck and the target beacon: just the named
// children and components that the mod looks up, and the truck's button events wired as the
// prefab's own are. No art, no animation: the host plays the animator's states.
using System.Linq;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using UnityEngine;

namespace Stubs
{
    public static class Prefabs
    {
        public static Transform Child(Transform parent, string name, bool active = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go.transform;
        }

        private static void Wire(Transform root, string name, System.Action a) =>
            Child(root, name).gameObject.AddComponent<UltEventHolder>().Event = a;

        private static void Flip(GameObject go) => go.SetActive(!go.activeSelf);

        /// <summary>The truck: 19 m long along z, its console at the back, SAFE on.</summary>
        public static GameObject Truck()
        {
            var go = new GameObject("OrbitalStrike_UplinkStation");
            var root = go.transform;
            go.AddComponent<Poolee>();
            var a = go.AddComponent<Animator>();
            go.AddComponent<Rigidbody>().mass = 5000f;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.5f, 0f);
            box.size = new Vector3(4f, 3f, 19f);
            foreach (var n in ("Console TargetMark FireDistance SafeOn SayOn BcAllowed GTalk GTalkSolo GTalkPref " +
                "TxBar TxLight TxMuted VoiceOut Light Launch0 SndLand").Split(' '))
                Child(root, n);
            foreach (var n in ("FireTarget TooClose TooCloseMain NoBeacon NoBeaconMain Y0 Y2 Y3 BurnFx " +
                "Launch1 Launch2 Launch3 ShockHit ShockEnd TxPanel Sel_TALK").Split(' '))
                Child(root, n, false);
            Child(root, "Y1");
            Deep(root, "Console").localPosition = new Vector3(0f, 1f, -12f);
            foreach (var n in new[] { "Launch0", "Launch1", "Launch2", "Launch3", "SndLand" })
                Deep(root, n).gameObject.AddComponent<AudioSource>().volume = 0.8f;
            var stick = Child(Deep(root, "Console"), "Stick");
            stick.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            Child(stick, "Handle").localPosition = new Vector3(0f, 0.3f, 0f);
            Child(root, "Probe").gameObject.AddComponent<Rigidbody>();
            Child(Child(Child(root, "AimF"), "AimR"), "Strike").localPosition = new Vector3(0f, -0.15f, 0f);
            Child(root, "Spawner").gameObject.AddComponent<CrateSpawner>();
            for (int i = 0; i <= 4; i++)
            {
                int z = i;
                Wire(root, "Send_ZOOM" + i, () => a.SetInteger("Zoom", z));
            }
            Wire(root, "Send_SwSAFETY", () => Flip(Deep(root, "SafeOn").gameObject));
            Wire(root, "Send_SwLIGHT", () => Flip(Deep(root, "Light").gameObject));
            Wire(root, "TalkRelease", () => Deep(root, "Sel_TALK").gameObject.SetActive(false));
            return go;
        }

        /// <summary>The target beacon: its Body, with the beep and the locked light.</summary>
        public static GameObject Beacon()
        {
            var go = new GameObject("OrbitalStrike_TargetBeacon");
            go.AddComponent<Poolee>();
            var body = Child(go.transform, "Body");
            Child(body, "Beep");
            Child(body, "LockedLight", false);
            return go;
        }

        public static Transform Deep(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    }
}
