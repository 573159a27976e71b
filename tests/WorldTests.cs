/*
 * Checks World's registry. Spawn events turn beacons and trucks into entries exactly once, even
 * when the event repeats or an object is switched off and on. A level unload empties both lists.
 * The station count is read from the private static Stations field as an IList.
 */
using System.Collections;
using System.Reflection;
using Il2CppSLZ.Marrow.Pool;
using Stubs;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class WorldTests
    {
        private static int Stations() =>
            ((IList)typeof(World).GetField("Stations", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;

        [Fact]
        public void SpawnedObjectsBecomeBeaconsAndStationsOnce()
        {
            Start();
            var truck = Spawn(Prefabs.Truck(), Vector3.zero);
            var beacon = Spawn(Prefabs.Beacon(), new Vector3(50f, 0f, 0f));
            // Both objects get a second spawn event, and the late beacon at the truck's spot is
            // switched off and on. Neither adds an entry: only the first beacon's Body is listed,
            // and there is one station.
            truck.GetComponent<Poolee>().OnSpawnEvent();
            beacon.GetComponent<Poolee>().OnSpawnEvent();
            var late = Spawn(Prefabs.Beacon(), Vector3.zero);
            late.SetActive(false);
            Run(0.1f);
            late.SetActive(true);
            Run(0.1f);
            Assert.Equal(new[] { Part(beacon, "Body") }, World.Beacons);
            Assert.Equal(1, Stations());
            // IsOurs recognises the truck's Probe.
            Assert.True(World.IsOurs(Part(truck, "Probe")));
        }

        [Fact]
        public void LevelUnloadClearsEverything()
        {
            Start();
            Spawn(Prefabs.Truck(), Vector3.zero);
            Spawn(Prefabs.Beacon(), new Vector3(50f, 0f, 0f));
            Run(0.1f);
            // Firing the unload hook alone empties the beacons and stations.
            BoneLib.Hooking.OnLevelUnloaded();
            Assert.Empty(World.Beacons);
            Assert.Equal(0, Stations());
        }
    }
}
