/*
 * Compares mod installs the way a joining guest does, without running the game. Machine lays out a
 * plugins folder and a config folder for each side and records its loaded plugins. Join sends the
 * host's list through the wire protocol and has the guest compare it against its own folders. The
 * tests cover identical installs, version, build and presence differences, a differing setting
 * that may still be joined, and a Climate setting that may not.
 */
using System.Collections.Generic;
using System.IO;
using LiteNetLib.Utils;
using SailwindCoop.Net;
using SailwindCoop.Sync;
using Xunit;

namespace SailwindCoop.Tests
{
    public class ModCatalogTests
    {
        /// <summary>
        /// The Climate GUID is the one whose Days In A Year setting the last test finds blocking a
        /// join.
        /// </summary>
        private const string Climate = "com.raddude.climate";
        private const string Tides = "com.nandbrew.simpletides";

        /// <summary>A game's plugins and config folders in a temp folder, and what it has loaded.</summary>
        private sealed class Machine
        {
            public readonly string Plugins, Config;
            public readonly List<LoadedPlugin> Loaded = new List<LoadedPlugin>();

            public Machine()
            {
                string game = GameHostProcess.NewGameFolder();
                Plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
                Config = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;
            }

            /// <summary>A mod in its own folder; the DLL is never loaded, only hashed, so any bytes do.</summary>
            public Machine Mod(string folder, string guid, string version, string build = "build 1")
            {
                // Each mod gets a folder and a DLL of the same name, and the DLL's content is the
                // build text, so two mods differing only in build differ in bytes.
                string dll = Path.Combine(Directory.CreateDirectory(Path.Combine(Plugins, folder)).FullName, folder + ".dll");
                File.WriteAllText(dll, build);
                Loaded.Add(new LoadedPlugin { Guid = guid, Name = folder, Version = version, Location = dll });
                return this;
            }

            public Machine Setting(string guid, string section, string key, string value)
            {
                // Each call appends a whole section with one key, so repeated calls for one GUID
                // repeat the same section header in its config.
                File.AppendAllText(Path.Combine(Config, guid + ".cfg"), "[" + section + "]\n" + key + " = " + value + "\n\n");
                return this;
            }

            public Machine ClimateConfig(string daysInAYear) => Setting(Climate, "Settings", "Days In A Year", daysInAYear)
                .Setting(Climate, "Settings", "Enable Custom Winds", "false")
                .Setting(Climate, "Wind Settings", "Maximum Trade Wind Speed", "12")
                .Setting(Climate, "Wind Settings", "Pressure Cell Max Wind Contribution", "0.5")
                .Setting(Climate, "Wind Settings", "Wind Stability", "1");
        }

        /// <summary>The host's list as the guest receives it, then the guest's check.</summary>
        private static ModCheckResult Join(Machine host, Machine guest)
        {
            // The host list is written and read back as a guest would receive it. Re-writing the
            // decoded message must give the same bytes, so no field is lost on the wire.
            byte[] sent = Protocol.Write(ModCheck.HostList(host.Plugins, host.Config, host.Loaded, null, null)).CopyData();
            var received = (ModListMsg)Protocol.Read(new NetDataReader(sent));
            Assert.Equal(sent, Protocol.Write(received).CopyData());
            return ModCheck.Compare(received, guest.Plugins, guest.Config, guest.Loaded, null);
        }

        /// <summary>
        /// The standard install is Climate 1.2.0 with 120 days a year and SimpleTides 0.9.1 with
        /// solar tides on.
        /// </summary>
        private static Machine Standard() => new Machine()
            .Mod("Climate", Climate, "1.2.0").ClimateConfig("120")
            .Mod("SimpleTides", Tides, "0.9.1").Setting(Tides, "Options", "Solar tides", "true");

        [Fact]
        public void IdenticalInstallsDoNotDiffer()
        {
            ModCheckResult result = Join(Standard(), Standard());
            Assert.False(result.Differs);
            Assert.Equal("", result.Text);
            Assert.True(result.CanJoinAnyway);
        }

        [Fact]
        public void MissingExtraAndOtherModsAreListedAndMayBeJoinedAnyway()
        {
            // The host adds Ship Shuffle and Boat Colors to the standard set. The guest has an
            // older Climate, SimpleTides with another build, the same Boat Colors and one extra
            // mod.
            Machine host = Standard().Mod("Ship Shuffle", "com.skeptic043.sailwind.shipshuffle", "1.0.0")
                .Mod("Boat Colors", "com.nandbrew.boatcolors", "2.0.0");
            Machine guest = new Machine()
                .Mod("Climate", Climate, "1.1.0").ClimateConfig("120")
                .Mod("SimpleTides", Tides, "0.9.1", "build 2").Setting(Tides, "Options", "Solar tides", "true")
                .Mod("Boat Colors", "com.nandbrew.boatcolors", "2.0.0")
                .Mod("Extra Lanterns", "com.someone.lanterns", "1.0.0");
            ModCheckResult result = Join(host, guest);
            Assert.True(result.Differs);
            Assert.True(result.CanJoinAnyway);
            // Boat Colors matches and is not listed. The host's mods come in name order, and the
            // guest-only mod comes last.
            Assert.Equal(new[]
            {
                "Climate: host 1.2.0, you 1.1.0",
                "Ship Shuffle: missing here (host has Ship Shuffle 1.0.0)",
                "SimpleTides: same version, different build",
                "Extra Lanterns: only you have it",
            }, result.Text.Split('\n'));
        }

        [Fact]
        public void ADifferingSimulationSettingIsDescribed()
        {
            Machine guest = new Machine()
                .Mod("Climate", Climate, "1.2.0").ClimateConfig("120")
                .Mod("SimpleTides", Tides, "0.9.1").Setting(Tides, "Options", "Solar tides", "false");
            ModCheckResult result = Join(Standard(), guest);
            Assert.True(result.CanJoinAnyway);
            // The line names the setting in quotes, gives both values and its section, and still
            // allows joining.
            Assert.Equal("SimpleTides: \"Solar tides\" host true, you false [Options], takes effect at once", result.Text);
        }

        [Fact]
        public void AnotherClimateSettingBlocksJoiningAnyway()
        {
            Machine guest = new Machine()
                .Mod("Climate", Climate, "1.2.0").ClimateConfig("60")
                .Mod("SimpleTides", Tides, "0.9.1").Setting(Tides, "Options", "Solar tides", "true");
            ModCheckResult result = Join(Standard(), guest);
            Assert.True(result.Differs);
            Assert.False(result.CanJoinAnyway);
            // Days In A Year of 60 against the host's 120 marks the result as differing and
            // refuses joining anyway, naming the host's value.
            Assert.StartsWith("Climate [Settings] Days In A Year must match the host (120).", result.Text);

            // A guest without Climate is told it is missing, which it may still join with.
            result = Join(Standard(), new Machine().Mod("SimpleTides", Tides, "0.9.1").Setting(Tides, "Options", "Solar tides", "true"));
            Assert.True(result.CanJoinAnyway);
            Assert.Equal("Climate: missing here (host has Climate 1.2.0)", result.Text);
        }
    }
}
