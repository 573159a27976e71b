/*
 * Covers the settings menu. The first test selects rows, checks the change each selection made,
 * restarts with the preferences file kept, and checks the values come back. It then writes
 * out-of-range values into the file and checks what the mod reads instead. The second test
 * rebuilds the microphone page and checks it holds no duplicates and marks the chosen device.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Xunit;
using static OrbitalStrike.Tests.Host;

namespace OrbitalStrike.Tests
{
    public class LoadTests
    {
        [Fact]
        public void MenuRowsChangeSaveAndComeBackOnTheNextStart()
        {
            Start();
            // There is one menu row for each of the 16 preference entries.
            Assert.Equal(16, MelonPreferences.GetCategory("OrbitalStrike").Entries.Count);
            Assert.Equal(16, Menu.Elements.Count);
            Row(Menu, "Can hurt you").OnElementSelected();
            Row(Menu, "Laser radius (m)").OnElementSelected();
            Row(Menu, "Damage (100 = lethal)").OnElementSelected();
            Row(Menu, "Truck smoothing").OnElementSelected();
            // One toggle of the safety row raises SafetyVersion by exactly one.
            int version = OrbitalMod.SafetyVersion;
            Row(Menu, "Safety (30 m limit)").OnElementSelected();
            Assert.Equal(version + 1, OrbitalMod.SafetyVersion);
            var launch = Row(Menu, "Launch sound: Deep Rumble");
            // Each select advances the launch sound by one and renames the row. Starting from Deep
            // Rumble, the names run through the list and wrap around, so after five selects the
            // stored index is 1, which is checked after the restart.
            foreach (var name in new[] { "Distant Thunder Rumble", "Heavy Roar", "Quiet", "Deep Rumble", "Distant Thunder Rumble" })
            {
                launch.OnElementSelected();
                Assert.Equal("Launch sound: " + name, launch.ElementName);
            }

            Start(keepPrefs: true);
            // The values read after the reload are the ones a single select left each row at. Can
            // hurt you and Safety have flipped, the radius is 4.5, the damage is 100 and smoothing
            // is Interpolate.
            Assert.True(((BoolElement)Row(Menu, "Can hurt you")).Value);
            Assert.False(((BoolElement)Row(Menu, "Safety (30 m limit)")).Value);
            Assert.Equal(4.5f, ((FloatElement)Row(Menu, "Laser radius (m)")).Value);
            Assert.Equal(100f, ((FloatElement)Row(Menu, "Damage (100 = lethal)")).Value);
            Assert.Equal(TruckSmoothing.Interpolate, ((EnumElement)Row(Menu, "Truck smoothing")).Value);
            Assert.Equal(1, Pref<int>("LaunchSound").Value);

            // The file is overwritten with launch sound 7 and smoothing 9. The Row call throws
            // unless the launch row now reads Quiet, and smoothing comes back as Velocity.
            File.WriteAllLines(MelonPreferences.FilePath, new[] { "OrbitalStrike.LaunchSound=7", "OrbitalStrike.TruckSmoothing=9" });
            Start(keepPrefs: true);
            Row(Menu, "Launch sound: Quiet");
            Assert.Equal(TruckSmoothing.Velocity, OrbitalMod.Smoothing);
        }

        /// <summary>
        /// Rows are gathered from every root page in Roots, from every start, and Refresh list is
        /// left out. A device row added twice by a rebuild would therefore be counted twice.
        /// </summary>
        private static FunctionElement[] MicRows() => Roots
            .SelectMany(r => r.Elements.OfType<Page>().Where(p => p.ElementName == "Orbital Strike"))
            .SelectMany(p => p.Elements.OfType<Page>().Where(m => m.ElementName == "Satellite microphone"))
            .SelectMany(m => m.Elements.OfType<FunctionElement>()).Where(r => r.ElementName != "Refresh list").ToArray();

        [Fact]
        public void MicrophonePageListsDevicesOnceAndMarksThePick()
        {
            // Only Headset exists at start. Desk mic shows up only after Refresh list rebuilds the
            // page.
            Microphone.devices = new[] { "Headset" };
            Start();
            Microphone.devices = new[] { "Headset", "Desk mic" };
            // Single requires the microphone page to be the only subpage under the mod's page.
            Row(Menu.Elements.OfType<Page>().Single(), "Refresh list").OnElementSelected();
            var rows = MicRows();
            Assert.Single(rows, r => r.ElementName.EndsWith("Same as Fusion mic"));
            Assert.Single(rows, r => r.ElementName.EndsWith("Headset"));
            var desk = Assert.Single(rows, r => r.ElementName.EndsWith("Desk mic"));
            desk.OnElementSelected();
            Assert.Equal("Desk mic", Pref<string>("SatelliteMicrophone").Value);
            // Picking a device writes it to the preferences file straight away.
            Assert.Contains("SatelliteMicrophone=Desk mic", File.ReadAllText(MelonPreferences.FilePath));
            // The picked row gets a "> " prefix and turns green. Every other row stays white with
            // no prefix.
            Assert.Equal(("> Desk mic", Color.green), (desk.ElementName, desk.ElementColor));
            Assert.All(rows.Where(r => r != desk), r => Assert.Equal(Color.white, r.ElementColor));
            Assert.DoesNotContain(rows, r => r != desk && r.ElementName.StartsWith("> "));
        }
    }
}
