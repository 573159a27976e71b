/*
 * OnAir resets the level with two devices and creates Fusion's Input Device entry set to Headset.
 * It sets the Fusion voice state, the lobby and the voice preferences, then spawns a truck with
 * TALK selected. The tests check that talking switches Fusion's mic to the satellite device and
 * back, lights the TX panel and logs the level, and ends after about 90 s. They also check the
 * refusal signs, hearing yourself from the truck, and a missing or muted microphone.
 */
using System.Linq;
using LabFusion.Voice;
using MelonLoader;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class VoiceTests
    {
        private static MelonPreferences_Entry<string> _fusionMic;

        /// <summary>A lobby with LiveTalk on, the satellite mic picked and a truck with TALK held.</summary>
        private static GameObject OnAir(bool lobby = true, bool talk = true, bool hear = false, string mic = "Sat")
        {
            Microphone.devices = new[] { "Headset", "Sat" };
            Start();
            // The entry is created after Start, so each OnAir call gets a fresh one, kept in the
            // static field for the assertions.
            _fusionMic = MelonPreferences.CreateCategory("BONELAB Fusion").CreateEntry("Input Device", "Headset");
            (VoiceInfo.HasMicrophone, VoiceInfo.IsMuted, VoiceInfo.Captured) = (true, false, new[] { 0.1f, -0.5f });
            VoiceInfo.SetLoopback(null);
            LabFusion.Network.NetworkInfo.HasServer = lobby;
            Pref<bool>("LiveTalk").Value = talk;
            Pref<bool>("HearMyself").Value = hear;
            Pref<string>("SatelliteMicrophone").Value = mic;
            Truck(out var truck);
            Part(truck, "Sel_TALK").gameObject.SetActive(true);
            return truck;
        }

        [Fact]
        public void TalkGoesOnTheAirInALobby()
        {
            var truck = OnAir();
            var log = Log();
            Run(1.05f);
            Assert.Equal("Sat", _fusionMic.Value);
            Assert.True(On(truck, "TxPanel") && On(truck, "TxLight") && !On(truck, "TxMuted"));
            Assert.Equal(0.19f * 0.5f, Part(truck, "TxBar").localScale.x, 0.01f);
            // 1.05 s on air gives two "sending" log lines.
            Assert.Equal(2, log.ToString().Split("Voice TX: sending, level 0.50").Length - 1);
            Part(truck, "Sel_TALK").gameObject.SetActive(false);
            Run(0.6f);
            Assert.Equal("Headset", _fusionMic.Value);
            Assert.False(On(truck, "TxPanel"));
            Part(truck, "Sel_TALK").gameObject.SetActive(true);
            // Once selected again, TALK stays on at 89 s and is off by 90.1 s.
            Run(89f);
            Assert.True(On(truck, "Sel_TALK"));
            Run(1.1f);
            Assert.False(On(truck, "Sel_TALK"));
        }

        [Theory]
        [InlineData(false, true, "GTalkSolo")]
        [InlineData(true, false, "GTalkPref")]
        public void TalkIsRefusedOffTheLobbyOrWithLiveTalkOff(bool lobby, bool talk, string sign)
        {
            var truck = OnAir(lobby, talk);
            Run(0.1f);
            // A refused TALK leaves Sel_TALK and GTalk off. GTalkSolo shows off the lobby, and
            // GTalkPref shows when LiveTalk is off.
            Assert.False(On(truck, "Sel_TALK") || On(truck, "GTalk"));
            Assert.True(On(truck, sign));
        }

        [Fact]
        public void HearMyselfFromTheLoudspeaker()
        {
            var truck = OnAir(hear: true);
            var log = Log();
            Run(0.1f);
            // Hearing yourself routes the loopback to the truck's VoiceOut part. Turning the
            // preference off clears it.
            Assert.Equal(Part(truck, "VoiceOut").gameObject, VoiceInfo.Loopback);
            Assert.Contains(", hearing myself", log.ToString());
            Pref<bool>("HearMyself").Value = false;
            Run(0.1f);
            Assert.Null(VoiceInfo.Loopback);

            OnAir();
            // With no microphone the loopback stays null, even though HearMyself is on.
            VoiceInfo.HasMicrophone = false;
            Pref<bool>("HearMyself").Value = true;
            log = Log();
            Run(0.1f);
            Assert.Null(VoiceInfo.Loopback);
            Assert.Contains("nothing to send (no microphone)", log.ToString());
        }

        [Fact]
        public void UnpluggedMicKeepsFusionsAndMutedShows()
        {
            // With the picked device missing, Fusion keeps Headset, and being muted lights TxMuted
            // instead of TxLight.
            var truck = OnAir(mic: "Gone");
            VoiceInfo.IsMuted = true;
            var log = Log();
            Run(0.1f);
            Assert.Equal("Headset", _fusionMic.Value);
            Assert.Contains("Satellite microphone not found: Gone", log.ToString());
            Assert.Contains("nothing to send (muted in Fusion)", log.ToString());
            Assert.True(On(truck, "TxMuted") && !On(truck, "TxLight"));
        }
    }
}
