/*
 * Runs the mod's strike through its animator states against NPCs, boxes and players placed at
 * known distances from the aim, then checks their health and velocities. Each test calls Start,
 * builds an aimed truck with Aimed and steps through states with Play. The theory shows how each
 * preference and the FireMine flag change who is hurt or thrown.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using LabFusion.Network;
using MelonLoader;
using Stubs;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class DamageTests
    {
        /// <summary>An NPC with two colliders, one on a loose limb.</summary>
        private static AIBrain Npc(Vector3 at, Transform parent = null)
        {
            var go = new GameObject("Npc");
            Level.Add(go);
            // Parenting comes before the position is set, so at is a world point even when the NPC
            // rides on a parent such as the truck; with worldPositionStays false, setting the
            // position first would shift it by the parent's place.
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            Prefabs.Child(go.transform, "Head").gameObject.AddComponent<BoxCollider>();
            Prefabs.Child(go.transform, "Limb").gameObject.AddComponent<BoxCollider>().gameObject.AddComponent<Rigidbody>();
            return go.AddComponent<AIBrain>();
        }

        private static Animator Aimed(float x, out GameObject truck)
        {
            var a = Truck(out truck);
            Part(truck, "AimF").localPosition = new Vector3(x, 0f, 0f);
            return a;
        }

        private static void Play(Animator a, params string[] states)
        {
            foreach (var s in states)
            {
                // Each state is played and then given Run(0.1f) before the next one, so the mod
                // sees the states in this order.
                a.Play(s);
                Run(0.1f);
            }
        }

        [Fact]
        public void LaserBurnsEverythingInItsCore()
        {
            Start();
            Pref<bool>("BlastHurtsMe").Value = true;
            var a = Aimed(60f, out var truck);
            var near = Npc(new Vector3(62f, 0f, 0f));
            var far = Npc(new Vector3(70f, 0f, 0f));
            (Player.Head = new GameObject("Head").transform).position = new Vector3(60f, 1.7f, 2f);
            Play(a, "Countdown", "Beam");
            Assert.True(On(truck, "BurnFx"));
            // The NPC 2 from the aim x and the head, with BlastHurtsMe on, both end at 0, while
            // the NPC 10 away keeps 100.
            Assert.Equal((0f, 100f, 0f), (near.health.curr_Health, far.health.curr_Health, Player.Health.curr_Health));
            Play(a, "Cool");
            Assert.False(On(truck, "BurnFx"));
        }

        [Fact]
        public void WarheadKillsInTheFireballAndSparesTheTruck()
        {
            Start();
            var a = Aimed(40f, out var truck);
            Part(truck, "Y1").gameObject.SetActive(false);
            Part(truck, "Y3").gameObject.SetActive(true);
            var passenger = Npc(new Vector3(1f, 2f, 0f), truck.transform);
            var inside = Npc(new Vector3(100f, 0f, 0f));
            var outside = Npc(new Vector3(120f, 0f, 0f));
            Play(a, "Countdown", "Deploy", "Fall", "Impact", "Cool");
            Run(1f);
            // With Y3 shown in place of Y1, the NPC 60 past the aim x dies and the one 80 past it
            // lives, while the passenger riding the truck keeps full health and stays still.
            Assert.Equal((100f, 0f, 100f), (passenger.health.curr_Health, inside.health.curr_Health, outside.health.curr_Health));
            Assert.Equal(Vector3.zero, truck.GetComponent<Rigidbody>().velocity);
            Assert.Equal(Vector3.zero, passenger.GetComponentsInChildren<Rigidbody>()[0].velocity);
        }

        [Fact]
        public void ShockwaveThrowsOutwardHarderNearTheCentre()
        {
            Start();
            Pref<bool>("BlastPushesMe").Value = true;
            var a = Aimed(60f, out _);
            var near = Box(new Vector3(65f, 0f, 0f), new Vector3(1f, 1f, 1f), 10f).GetComponent<Rigidbody>();
            var far = Box(new Vector3(85f, 0f, 0f), new Vector3(1f, 1f, 1f), 10f).GetComponent<Rigidbody>();
            var me = Player.Body = new GameObject("Me").AddComponent<Rigidbody>();
            me.position = new Vector3(50f, 0f, 0f);
            Play(a, "Countdown", "Impact");
            a.Play("Cool");
            Run(1f / 60f);
            // One frame after Impact, the box 25 from the aim is still at rest, so the push
            // reaches it after the box 5 away. Half a second later both move in +x, the nearer one
            // faster, and the body 10 on the other side moves in -x.
            Assert.Equal(Vector3.zero, far.velocity);
            Run(0.5f);
            Assert.True(near.velocity.x > far.velocity.x && far.velocity.x > 0f && me.velocity.x < 0f);
        }

        /// <summary>
        /// Each row changes one preference and gives the expected health of the NPC, the local
        /// player and the other player, then whether the box and the local body move. With Damage
        /// 50, all three drop from 100 to 50.
        /// </summary>
        [Theory]
        [InlineData("Damage", 50f, false, 50f, 50f, 50f, true, true)]
        [InlineData("BlastKillsNpcs", false, false, 100f, 0f, 0f, true, true)]
        [InlineData("BlastHurtsMe", false, false, 0f, 100f, 0f, true, true)]
        [InlineData("BlastHurtsOtherPlayers", false, false, 0f, 0f, 100f, true, true)]
        [InlineData("BlastPushesObjects", false, false, 0f, 0f, 0f, false, true)]
        [InlineData("BlastPushesMe", false, false, 0f, 0f, 0f, true, false)]
        [InlineData("Damage", 100f, true, 100f, 100f, 100f, false, true)]
        public void WarheadFollowsThePreferencesAndTheOwner(string pref, object value, bool notMine,
            float npc, float me, float other, bool boxThrown, bool meThrown)
        {
            Start();
            NetworkInfo.HasServer = NetworkInfo.PlayerDamage = true;
            var player = new NetworkPlayer { Position = new Vector3(58f, 0f, 0f) };
            NetworkInfo.OtherPlayers.Add(player);
            Pref<bool>("BlastHurtsMe").Value = Pref<bool>("BlastPushesMe").Value = true;
            var entry = MelonPreferences.GetCategory("OrbitalStrike").Entries.Single(e => e.Identifier == pref);
            // The value is set by reflection because the entry's type differs from row to row; the
            // boxed value must be exactly that type, hence 50f for Damage and false for the flags.
            entry.GetType().GetProperty("Value").SetValue(entry, value);
            var a = Aimed(60f, out _);
            var brain = Npc(new Vector3(61f, 0f, 0f));
            var box = Box(new Vector3(63f, 0f, 0f), new Vector3(1f, 1f, 1f), 10f).GetComponent<Rigidbody>();
            (Player.Head = new GameObject("Head").transform).position = new Vector3(57f, 1.7f, 0f);
            (Player.Body = new GameObject("Me").AddComponent<Rigidbody>()).position = new Vector3(57f, 0f, 0f);
            // Without FireMine, the last row sets Damage to 100 and yet all three keep 100 and the
            // box stays still, while the local body is still thrown.
            if (!notMine) a.SetBool("FireMine", true);
            Play(a, "Countdown", "Impact", "Cool");
            Run(0.5f);
            Assert.Equal((npc, me, other), (brain.health.curr_Health, Player.Health.curr_Health, player.Health.curr_Health));
            Assert.Equal((boxThrown, meThrown), (box.velocity != Vector3.zero, Player.Body.velocity != Vector3.zero));
        }
    }
}
