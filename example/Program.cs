// The loader's part: starts the mod, loads a level, spawns a truck and two beacons through the
// spawn event, and runs one warhead strike on the locked beacon, printing the mod's log.
using System;
using BoneLib;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using Stubs;
using UnityEngine;

MelonHost.Start(typeof(OrbitalStrike.OrbitalMod).Assembly);
Hooking.OnLevelLoaded?.Invoke(new LevelInfo { title = "Example" });
var truck = Spawn(Prefabs.Truck(), Vector3.zero);
var locked = Spawn(Prefabs.Beacon(), new Vector3(60f, 0f, 0f));
Spawn(Prefabs.Beacon(), new Vector3(0f, 0f, 150f));
var a = truck.GetComponent<Animator>();
a.SetInteger("BeaconMode", 1);
// The prefab's own aim follows the probe onto the locked beacon.
Prefabs.Deep(truck.transform, "AimF").localPosition = new Vector3(60f, 0f, 0f);
Run(2f);
Console.WriteLine("locked: " + Prefabs.Deep(truck.transform, "FireTarget").gameObject.activeSelf);
a.SetBool("FireMine", true);
foreach (var s in new[] { "Countdown", "Charge", "Deploy", "Fall", "Impact", "Cool" })
{
    Console.WriteLine("state: " + s);
    a.Play(s);
    Run(1f);
}
Console.WriteLine("locked beacon used up: " + !locked.activeSelf);
MelonHost.Quit();

static GameObject Spawn(GameObject go, Vector3 at)
{
    go.transform.position = at;
    go.GetComponent<Poolee>().OnSpawnEvent();
    return go;
}

static void Run(float seconds)
{
    for (float t = 0f; t < seconds; t += 1f / 60f)
        MelonHost.Frame();
}
