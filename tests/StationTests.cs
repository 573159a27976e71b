/*
 * Puts one truck through its animator parameters, controller input and part toggles, then checks
 * what the mod shows on the truck's parts. It covers beacon locking and cycling, the 30 m safe
 * zone, the safety preference and its console switch, grip-and-stick zoom and the light, easing
 * the aim onto the ground, sound and voice settings on the console, how logging and updates behave
 * when an update fails, and who a shot is credited to.
 */
using System.Linq;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using Stubs;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class StationTests
    {
        /// <summary>
        /// A beacon counts as locked when its LockedLight child is active.
        /// </summary>
        private static bool Locked(GameObject b) => On(b, "LockedLight");

        [Fact]
        public void BeaconModeLocksCyclesAndUsesUpBeacons()
        {
            Start();
            var a = Truck(out var truck);
            a.SetInteger("BeaconMode", 1);
            Run(0.1f);
            // In beacon mode with no beacons, the NoBeacon signs show and FireTarget stays hidden.
            Assert.True(On(truck, "NoBeacon") && On(truck, "NoBeaconMain") && !On(truck, "FireTarget"));
            // Beacons are placed 60, 100 and 200 m from the truck, and the nearest one locks
            // first.
            var near = Spawn(Prefabs.Beacon(), new Vector3(60f, 0f, 0f));
            var mid = Spawn(Prefabs.Beacon(), new Vector3(0f, 0f, 100f));
            var far = Spawn(Prefabs.Beacon(), new Vector3(-200f, 0f, 0f));
            Run(0.1f);
            Assert.True(Locked(near) && On(truck, "FireTarget") && On(truck, "TargetMark") && !On(truck, "NoBeacon"));
            var probe = Part(truck, "Probe");
            Assert.True(probe.GetComponent<Rigidbody>().isKinematic);
            // The probe is made kinematic and sits 0.2 m above the locked beacon, so a beacon at
            // (60, 0, 0) puts it at (60, 0.2, 0).
            Assert.Equal(new Vector3(60f, 0.2f, 0f), probe.position);
            // BeaconNext moves the lock outward by distance and wraps around: near to mid, mid to
            // far, far back to near. Only one beacon is ever locked.
            foreach (var next in new[] { mid, far, near })
            {
                a.SetTrigger("BeaconNext");
                Run(0.05f);
                Assert.True(Locked(next));
                Assert.Equal(1, new[] { near, mid, far }.Count(Locked));
            }
            // Deactivating the locked beacon moves the lock to the next live one, mid.
            near.SetActive(false);
            Run(0.05f);
            Assert.True(Locked(mid));
            // A countdown sent back to Idle leaves the beacon in place. Only a strike that reaches
            // Beam and then Cool deactivates it, and the lock then moves on to far.
            a.Play("Countdown");
            Run(0.1f);
            a.Play("Idle");
            Run(0.1f);
            Assert.True(mid.activeSelf && Locked(mid));
            a.Play("Beam");
            Run(0.1f);
            a.Play("Cool");
            Run(0.1f);
            Assert.False(mid.activeSelf);
            Assert.True(Locked(far));
            // Leaving beacon mode releases the lock.
            a.SetInteger("BeaconMode", 0);
            Run(0.05f);
            Assert.False(Locked(far));
        }

        [Fact]
        public void SafeRefusesStrikesNearTheTruckOnce()
        {
            Start();
            var a = Truck(out var truck);
            a.SetInteger("BeaconMode", 1);
            Spawn(Prefabs.Beacon(), new Vector3(50f, 0f, 0f));
            var aim = Part(truck, "AimF");
            // The aim at (20, 0, 12) is about 23.3 m from the truck at the origin, since √(400 +
            // 144) ≈ 23.3. That is inside 30 m, so the countdown shows TooClose and raises Abort.
            aim.localPosition = new Vector3(20f, 0f, 12f);
            a.Play("Countdown");
            Run(0.1f);
            Assert.True(On(truck, "TooClose") && On(truck, "TooCloseMain") && !On(truck, "FireDistance"));
            Assert.True(a.GetBool("Abort"));
            // Once reset, Abort is not raised again while the aim stays in the same spot.
            a.ResetTrigger("Abort");
            Run(0.1f);
            Assert.False(a.GetBool("Abort"));
            // At (0, 0, -40) the TooClose sign stays up. It clears at (50, 0, 0), where
            // FireDistance shows.
            aim.localPosition = new Vector3(0f, 0f, -40f);
            Run(0.1f);
            Assert.True(On(truck, "TooClose"));
            aim.localPosition = new Vector3(50f, 0f, 0f);
            Run(0.1f);
            Assert.True(!On(truck, "TooClose") && On(truck, "FireDistance"));
            // With SafeOn off, even a 5 m aim counts down without Abort.
            Part(truck, "SafeOn").gameObject.SetActive(false);
            aim.localPosition = new Vector3(5f, 0f, 0f);
            a.Play("Idle");
            Run(0.1f);
            a.Play("Countdown");
            Run(0.1f);
            Assert.True(!a.GetBool("Abort") && On(truck, "FireDistance"));
        }

        [Fact]
        public void SafetyPreferenceAndConsoleFollowEachOther()
        {
            Start();
            var safety = Row(Menu, "Safety (30 m limit)");
            // Safety is toggled off in the menu before the truck spawns. The new console shows
            // SafeOn at 1.2 s and has dropped it by 1.5 s.
            safety.OnElementSelected();
            Truck(out var truck);
            Run(1.2f);
            Assert.True(On(truck, "SafeOn"));
            Run(0.3f);
            Assert.False(On(truck, "SafeOn"));
            Run(1f);
            // Pressing the console's SAFETY switch turns the preference and the menu row back on.
            // Toggling the row off again clears SafeOn within 0.1 s.
            Part(truck, "Send_SwSAFETY").GetComponent<UltEventHolder>().Invoke();
            Run(0.1f);
            Assert.True(Pref<bool>("Safety").Value);
            Assert.True(((BoneLib.BoneMenu.BoolElement)safety).Value);
            safety.OnElementSelected();
            Run(0.1f);
            Assert.False(On(truck, "SafeOn"));

            Start();
            // In a lobby, the same menu and console steps end with SafeOn off while the preference
            // reads true.
            LabFusion.Network.NetworkInfo.HasServer = true;
            Row(Menu, "Safety (30 m limit)").OnElementSelected();
            Truck(out truck);
            Run(3f);
            Part(truck, "Send_SwSAFETY").GetComponent<UltEventHolder>().Invoke();
            Run(0.1f);
            Row(Menu, "Safety (30 m limit)").OnElementSelected();
            Run(3f);
            Assert.False(On(truck, "SafeOn"));
            Assert.True(Pref<bool>("Safety").Value);
        }

        [Fact]
        public void StickStepsZoomAndAToggledTheLight()
        {
            Start();
            var a = Truck(out var truck);
            Player.LeftHand = new GameObject("Hand").AddComponent<Hand>();
            var c = Player.LeftController = new GameObject("Controller").AddComponent<BaseController>();
            // A left hand 0.1 m from Handle, gripping at 0.9, holds the truck. With the stick at
            // 0.7, zoom steps to 1 at once, reaches 2 by 0.35 s, and reads 4 after 2.35 s.
            Player.LeftHand.transform.position = Part(truck, "Handle").position + new Vector3(0.1f, 0f, 0f);
            c.GripForce = 0.9f;
            c.ThumbStick = new Vector2(0f, 0.7f);
            Run(0.1f);
            Assert.Equal(1, a.GetInteger("Zoom"));
            Run(0.25f);
            Assert.Equal(2, a.GetInteger("Zoom"));
            Run(2f);
            Assert.Equal(4, a.GetInteger("Zoom"));
            c.ThumbStick = new Vector2(0f, -0.7f);
            Run(0.3f);
            Assert.Equal(3, a.GetInteger("Zoom"));
            // With the stick at 0.5 and A held, zoom stays at 3 and the light stays off. Releasing
            // A and pressing it again turns the light on.
            c.ThumbStick = new Vector2(0f, 0.5f);
            c.AButton = true;
            Run(0.5f);
            Assert.Equal(3, a.GetInteger("Zoom"));
            Assert.False(On(truck, "Light"));
            c.AButton = false;
            Run(0.1f);
            c.AButton = true;
            Run(0.1f);
            Assert.True(On(truck, "Light"));
            // A grip of 0.4 lets go. Moving the hand to 0.4 m from Handle and gripping again
            // leaves zoom at 3 even with the stick fully down.
            c.GripForce = 0.4f;
            c.AButton = false;
            c.ThumbStick = new Vector2(0f, -1f);
            Run(0.1f);
            Player.LeftHand.transform.position += new Vector3(0.3f, 0f, 0f);
            c.GripForce = 0.9f;
            Run(0.5f);
            Assert.Equal(3, a.GetInteger("Zoom"));
            // Both hands on the handle and only the right one holds A: one toggle, not one a frame.
            Player.RightHand = new GameObject("Hand").AddComponent<Hand>();
            var r = Player.RightController = new GameObject("Controller").AddComponent<BaseController>();
            // Both hands sit exactly on Handle, the right one gripping and holding A while the
            // left one's A is released.
            Player.LeftHand.transform.position = Player.RightHand.transform.position = Part(truck, "Handle").position;
            c.ThumbStick = new Vector2(0f, 0f);
            r.GripForce = 0.9f;
            r.AButton = true;
            Run(0.5f);
            Assert.False(On(truck, "Light"));
        }

        [Fact]
        public void AimAwayFromCentreEasesOntoTheGround()
        {
            Start();
            Truck(out var truck);
            // The ground slab's top is at y = -4, since its centre is at -5 and its half-height is
            // 1. The 10 kg box and the tall trigger at the aim point do not stop the strike there.
            Box(new Vector3(0f, -5f, 0f), new Vector3(1000f, 2f, 1000f));
            Box(new Vector3(40f, 0f, 0f), new Vector3(2f, 2f, 2f), mass: 10f);
            Box(new Vector3(40f, 0f, 0f), new Vector3(2f, 20f, 2f)).GetComponent<BoxCollider>().isTrigger = true;
            var strike = Part(truck, "Strike");
            Part(truck, "AimF").localPosition = new Vector3(40f, 0f, 0f);
            Run(0.2f);
            // After 0.2 s the strike is part-way down, and after 2 s more it rests on the slab at
            // -4.
            Assert.InRange(strike.position.y, -3.9f, -0.5f);
            Run(2f);
            Assert.Equal(-4f, strike.position.y, 0.05f);
            // A 2000 kg box at the same spot does count. The strike settles on its top at y = 1,
            // its centre 0 plus its half-height 1.
            Box(new Vector3(40f, 0f, 0f), new Vector3(2f, 2f, 2f), mass: 2000f);
            Run(2f);
            Assert.Equal(1f, strike.position.y, 0.05f);
            // An aim 0.5 m from the centre puts the strike at exactly local y = -0.15.
            Part(truck, "AimF").localPosition = new Vector3(0.5f, 0f, 0f);
            Run(0.1f);
            Assert.Equal(-0.15f, strike.localPosition.y);
        }

        [Fact]
        public void ConsoleFollowsSoundAndVoicePreferencesAndKeepsSpawnersLevel()
        {
            Start();
            Truck(out var truck);
            // The truck is tilted so the Spawner's level-keeping can be checked: |w| = 1 means its
            // world rotation ends up as no rotation at all.
            truck.transform.rotation = Quaternion.Euler(10f, 30f, 5f);
            Pref<float>("LaunchVolume").Value = 50f;
            Pref<bool>("BroadcastVoiceLines").Value = false;
            Row(Menu, "Launch sound: Deep Rumble").OnElementSelected();
            Run(0.1f);
            // One select from Deep Rumble moves to launch sound 1, so only Launch1 is active.
            Assert.Equal(new[] { false, true, false, false }, Enumerable.Range(0, 4).Select(i => On(truck, "Launch" + i)));
            // A LaunchVolume of 50 puts 0.4 on the launch and landing AudioSources.
            Assert.All(new[] { "Launch0", "Launch1", "SndLand" },
                n => Assert.Equal(0.4f, Part(truck, n).GetComponent<AudioSource>().volume, 0.001f));
            // With voice lines off, both SayOn and BcAllowed are hidden.
            Assert.False(On(truck, "SayOn") || On(truck, "BcAllowed"));
            var spin = Part(truck, "Spawner").rotation;
            Assert.Equal(1f, System.Math.Abs(spin.w), 0.0001f);
        }

        [Fact]
        public void AFailingUpdateIsLoggedFiveTimesAndPausesUpdates()
        {
            Start();
            // The private _errors counter is static and survives starts, so it is zeroed through
            // reflection.
            typeof(OrbitalMod).GetField("_errors", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            Truck(out var good);
            // The broken truck's Probe is renamed so its update fails. It is never added to Level,
            // so Start does not destroy it.
            var broken = Prefabs.Truck();
            Part(broken, "Probe").name = "Lost";
            broken.transform.position = new Vector3(0f, 0f, 200f);
            var log = Log();
            for (int i = 0; i < 7; i++)
            {
                broken.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>().OnSpawnEvent();
                Run(0.1f);
                broken.SetActive(false);
                // Each round changes the launch sound and checks that the good truck's console
                // does not show it at 4.8 s but does by 5.1 s.
                Pref<int>("LaunchSound").Value = (i + 1) % 4;
                Run(4.8f);
                Assert.False(On(good, "Launch" + (i + 1) % 4));
                Run(0.3f);
                Assert.True(On(good, "Launch" + (i + 1) % 4));
            }
            // Seven failures produce only five "no Probe under" log lines.
            Assert.Equal(5, log.ToString().Split("no Probe under").Length - 1);
        }

        [Fact]
        public void ShotsAreMineOffLobbyAndInLobbyOnlyWhenPressedHere()
        {
            Start();
            var a = Truck(out _);
            var log = Log();
            void Shot(bool press, float wait)
            {
                if (press) a.SetBool("FireMine", true);
                Run(wait);
                a.Play("Countdown");
                Run(0.1f);
                a.Play("Idle");
                Run(0.1f);
            }
            // Off the lobby, an unpressed shot counts as mine. In a lobby, an unpressed shot
            // belongs to another player. FireMine set 1 s before the countdown counts as mine, but
            // set 2 s before it no longer does.
            Shot(false, 0.1f);
            LabFusion.Network.NetworkInfo.HasServer = true;
            Shot(false, 0.1f);
            Shot(true, 1f);
            Shot(true, 2f);
            Assert.Equal(new[] { "me", "another", "me", "another" },
                log.ToString().Split('\n').Where(l => l.Contains("shot fired by")).Select(l => l.Split("by ")[1].Split(' ', ':')[0]));
        }
    }
}
