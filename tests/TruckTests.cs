/*
 * Checks truck pose syncing through ModuleMessages. PoseArrives builds a pose message with
 * TruckNet.Send for truck index 0 and takes it off the sent list. It then feeds the message back
 * through Receive, as if another player had sent it. The tests check three things: poses are sent
 * only in a lobby and only while moving, each smoothing mode applies received poses its own way,
 * and a truck goes back to local physics when poses stop.
 */
using LabFusion.Network;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class TruckTests
    {
        /// <summary>The other player's side sends a pose for the first truck spawned.</summary>
        private static void PoseArrives(Vector3 at, Vector3 velocity)
        {
            TruckNet.Send(0, at, Quaternion.Euler(0f, 90f, 0f), velocity);
            // ^1 takes the newest message. Clearing the list leaves Sent holding only what the mod
            // itself sends afterwards.
            var m = ModuleMessages.Sent[^1];
            ModuleMessages.Sent.Clear();
            ModuleMessages.Receive(m.Tag, m.Data);
        }

        [Fact]
        public void MovingTruckSendsItsPoseOnlyInALobby()
        {
            Start();
            Truck(out var truck);
            var body = truck.GetComponent<Rigidbody>();
            body.velocity = new Vector3(0f, 0f, 5f);
            ModuleMessages.Sent.Clear();
            Run(1f);
            // Off the lobby, a truck moving at 5 m/s sends nothing. In a lobby it sends 3 to 10
            // poses a second, and it stops once still.
            Assert.Empty(ModuleMessages.Sent);
            NetworkInfo.HasServer = true;
            Run(1f);
            Assert.InRange(ModuleMessages.Sent.Count, 3, 10);
            body.velocity = Vector3.zero;
            ModuleMessages.Sent.Clear();
            Run(1f);
            Assert.Empty(ModuleMessages.Sent);
        }

        [Theory]
        [InlineData(TruckSmoothing.Auto, true)]
        [InlineData(TruckSmoothing.Interpolate, true)]
        [InlineData(TruckSmoothing.Off, true)]
        [InlineData(TruckSmoothing.Velocity, false)]
        public void ReceivedPosesMoveTheTruckAsTheModeSays(TruckSmoothing mode, bool kinematic)
        {
            Start();
            Pref<int>("TruckSmoothing").Value = (int)mode;
            Truck(out var truck);
            var body = truck.GetComponent<Rigidbody>();
            NetworkInfo.HasServer = true;
            PoseArrives(new Vector3(10f, 0f, 0f), Vector3.zero);
            // Off jumps straight to x = 10 on receipt. After one frame every mode except Velocity
            // has passed x = 1. Velocity alone leaves the body non-kinematic, and only Auto sets
            // interpolation.
            Assert.Equal(mode == TruckSmoothing.Off, truck.transform.position.x == 10f);
            Run(1f / 60f);
            Assert.Equal(mode != TruckSmoothing.Velocity, truck.transform.position.x > 1f);
            Assert.Equal(kinematic, body.isKinematic);
            Assert.Equal(mode == TruckSmoothing.Auto, body.interpolation == RigidbodyInterpolation.Interpolate);
            Run(1f);
            Assert.Equal(10f, truck.transform.position.x, 0.3f);
            // After a second pose 10 m further on, only Interpolate is still short of 18 at 0.5 s.
            // By 1.9 s every mode is within 0.2 m of 20, and a 90° yaw gives |y| ≈ sin 45° ≈ 0.71.
            PoseArrives(new Vector3(20f, 0f, 0f), Vector3.zero);
            Run(0.5f);
            Assert.Equal(mode == TruckSmoothing.Interpolate, truck.transform.position.x < 18f);
            Run(1.4f);
            Assert.Equal(20f, truck.transform.position.x, 0.2f);
            Assert.Equal(0.71f, System.Math.Abs(truck.transform.rotation.y), 0.01f);
            // Received poses never cause sends of their own.
            Assert.Empty(ModuleMessages.Sent);
        }

        [Fact]
        public void TruckIsOursAgainWhenPosesStop()
        {
            Start();
            Truck(out var truck);
            NetworkInfo.HasServer = true;
            // After a pose with velocity 3, the truck stays kinematic at 1.5 s and is released by
            // 2.5 s. Moving it after that makes it send poses again.
            PoseArrives(new Vector3(10f, 0f, 0f), new Vector3(3f, 0f, 0f));
            Run(1.5f);
            Assert.True(truck.GetComponent<Rigidbody>().isKinematic);
            Run(1f);
            Assert.False(truck.GetComponent<Rigidbody>().isKinematic);
            truck.GetComponent<Rigidbody>().velocity = new Vector3(3f, 0f, 0f);
            Run(0.5f);
            Assert.NotEmpty(ModuleMessages.Sent);
        }
    }
}
