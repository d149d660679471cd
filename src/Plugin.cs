using System;
using BepInEx;
using HarmonyLib;
using SailwindCoop.Runtime;
using SailwindCoop.Sync;
using UnityEngine;

namespace SailwindCoop
{
    /// <summary>
    /// The BepInEx entry point: binds the settings, installs the game patches and creates the
    /// one <see cref="CoopBehaviour"/> that runs co-op for the rest of the game.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "sailwindcoop";
        public const string Name = "Sailwind Co-op";
        public const string Version = "1.0.0";

        public static Plugin Instance { get; private set; }
        public static new CoopLog Logger { get; private set; }
        public static CoopConfig Cfg { get; private set; }

        private void Awake()
        {
            Instance = this;
            Logger = new CoopLog(base.Logger);
            // Bound before anything else runs, since the keybind registry reads it on first use.
            Cfg = new CoopConfig(Config);

            // One Harmony instance for every patch; a part whose patches fail reports it and the
            // rest go on.
            var harmony = new Harmony(Guid);
            Install("Game menu", () => GameMenuUI.Apply(harmony));
            Install("Menu pause", () => GameMenuPause.Apply(harmony));
            Install("Player profile", () => CoopProfile.Apply(harmony));
            Install("Deck forces", () => DeckForceSync.Apply(harmony));
            Install("Bilge pump", () => BilgePumpPatches.Apply(harmony));
            Install("Sail damage", () => SailDamageSync.Apply(harmony));
            Install("Shops", () => ShopSync.Apply(harmony));
            Install("Pets", () => PetSync.Apply(harmony));
            Install("Anchor", () => AnchorSync.Apply(harmony));
            Install("Boat controls", () => BoatControlSync.Apply(harmony));
            Install("HelmVR", () => HelmVRCompat.Install(harmony));
            Install("HooksHangMore", () =>
            {
                HooksHangMoreCompat.Init();
                HooksHangMoreCompat.ApplyPatches(harmony);
            });
            Install("Clothesline", () => ClotheslineCompat.Install(harmony));
            Install("Needs FPS", () => NeedsFrameRatePatches.Apply(harmony));
            Install("Player sit", () => PlayerSitPatches.Apply(harmony));
            Install("Pointer input", () => InputScopePatches.Apply(harmony));
            Install("Player sounds", () => PlayerSoundPatches.Apply(harmony));
            Install("Items", () => ItemOperationPatches.Apply(harmony));
            Install("Cargo trades", () => ItemSync.ApplyTrades(harmony));
            Install("Better Trade Book", () => BetterTradeBookCompat.Install(harmony));
            Install("Financed cargo", () => FinancedCargoSync.Apply(harmony));
            Install("Forage", () => ForagePatches.Apply(harmony));
            Install("Item registry", () => ShipItemRegistry.Apply(harmony));
            Install("Missions", () => MissionSync.Apply(harmony));
            Install("Mission Rework", () => MissionReworkCompat.Install(harmony));
            Install("Mooring Line Fix", () => MooringLineFixCompat.Install(harmony));
            Install("Crew music", () => CrewMusic.Apply(harmony));
            Install("Better Tables", () =>
            {
                BetterTablesCompat.Init();
                BetterTablesCompat.ApplyPatches(harmony);
            });
            // Before Better Stoves, which asks whether Vittles is ready.
            Install("Vittles", () => VittlesCompat.Install(harmony));
            Install("Better Stoves", () =>
            {
                BetterStovesCompat.Init();
                BetterStovesCompat.ApplyPatches(harmony);
            });
            Install("Better Stoves oven door", () => BetterStovesDoorCompat.Install(harmony));
            Install("Hanging Hammocks", () => HangingHammocksCompat.Install(harmony));
            Install("Better Fishing", () => BetterFishingCompat.Init(harmony));
            Install("Alarm Clock", () => AlarmClockCompat.Install(harmony));
            Install("Economic Events", () => EconomicEventsCompat.Install(harmony));
            Install("Sail Customization", () => SailCustomizationCompat.Init());
            Install("NANDCommand", () => NandCommandCompat.Install(harmony));
            Install("Ship Shuffle", () => ShipShuffleCompat.Apply(harmony));
            Install("Throwing Hooks", () => ThrowingHooksCompat.Init(harmony));
            Install("Virtual Crew", () => VirtualCrewCompat.Install(harmony));
            Install("Sea Life", () => SeaLifeCompat.Install(harmony));
            Install("Sailor's Keepsakes", () =>
            {
                SailorsKeepsakesCompat.Init();
                SailorsKeepsakesCompat.ApplyPatches(harmony);
            });
            Install("Terra Incognita", () => TerraIncognitaCompat.Install(harmony));
            Install("Scrambled Seas", () => ScrambledSeasCompat.Apply(harmony));
            Install("Better Ports", () => BetterPortsDockSync.Init());
            // The Veil Piercer's package; its plug-in class sets its boat up.
            Install("Shattered Seas", () => ShatteredSeasCompat.Apply(harmony, "Shattered Seas", ModCatalog.ShatteredSeasGuid, "ShatteredSeas.Plugin"));
            // Another plug-in's patches, when it is installed; it keeps its own errors.
            KemyFurnitureCompat.Init();
            KemyFurnitureCompat.ApplyPatches(harmony);

            var host = new GameObject("SailwindCoop");
            DontDestroyOnLoad(host);
            host.AddComponent<CoopBehaviour>();
            // Climate's and Better Storm's syncs are the session's own objects, made with the behaviour's link.
            Install("Climate", () => CoopBehaviour.Instance.Climate.InstallPatches(harmony));
            Install("Better Storm", () => CoopBehaviour.Instance.BetterStorm.InstallPatches(harmony));
            Logger.LogInfo(Name + " " + Version + " (" + Guid + ") loaded");
        }

        /// <summary>Installs one part; an exception marks that part failed and the rest go on.</summary>
        private static void Install(string part, Action install) =>
            PatchGuard.Run(install, e => PatchHealth.Set(part, PatchHealthState.Failed, e.Message));
    }
}
