/*
 * Activates the truck's ShockHit part near the player's head and checks two things. The head
 * shakes and the right controller rumbles only when LaserShake is on and the head is close enough:
 * 20 m counts and 170 m does not. One second later the head is back exactly where it was.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class ImpactShakeTests
    {
        [Theory]
        [InlineData(true, 20f, true)]
        [InlineData(false, 20f, false)]
        [InlineData(true, 170f, false)]
        public void LaserHitShakesTheViewAndRumblesNearby(bool shake, float away, bool felt)
        {
            Start();
            Pref<bool>("LaserShake").Value = shake;
            Truck(out var truck);
            var head = Player.Head = new GameObject("Head").transform;
            var at = head.position = new Vector3(0f, 1.7f, away);
            var c = Player.RightController = new GameObject("Controller").AddComponent<BaseController>();
            Part(truck, "ShockHit").gameObject.SetActive(true);
            Run(1f / 60f);
            Assert.Equal(felt, head.position != at);
            Assert.Equal(felt, c.RumbleAmplitude > 0f);
            Run(1f);
            Assert.Equal(at, head.position);
        }
    }
}
