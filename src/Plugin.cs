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
            try
            {
                GameMenuUI.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Game menu", PatchHealthState.Failed, e.Message);
            }
            try
            {
                GameMenuPause.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Menu pause", PatchHealthState.Failed, e.Message);
            }
            try
            {
                CoopProfile.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Player profile", PatchHealthState.Failed, e.Message);
            }
            try
            {
                DeckForceSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Deck forces", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BilgePumpPatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Bilge pump", PatchHealthState.Failed, e.Message);
            }
            try
            {
                SailDamageSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Sail damage", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ShopSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Shops", PatchHealthState.Failed, e.Message);
            }
            try
            {
                PetSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Pets", PatchHealthState.Failed, e.Message);
            }
            try
            {
                AnchorSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Anchor", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BoatControlSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Boat controls", PatchHealthState.Failed, e.Message);
            }
            try
            {
                HelmVRCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("HelmVR", PatchHealthState.Failed, e.Message);
            }
            try
            {
                HooksHangMoreCompat.Init();
                HooksHangMoreCompat.ApplyPatches(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("HooksHangMore", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ClotheslineCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Clothesline", PatchHealthState.Failed, e.Message);
            }
            try
            {
                NeedsFrameRatePatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Needs FPS", PatchHealthState.Failed, e.Message);
            }
            try
            {
                PlayerSitPatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Player sit", PatchHealthState.Failed, e.Message);
            }
            try
            {
                InputScopePatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Pointer input", PatchHealthState.Failed, e.Message);
            }
            try
            {
                PlayerSoundPatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Player sounds", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ItemOperationPatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Items", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ItemSync.ApplyTrades(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Cargo trades", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BetterTradeBookCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Better Trade Book", PatchHealthState.Failed, e.Message);
            }
            try
            {
                FinancedCargoSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Financed cargo", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ForagePatches.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Forage", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ShipItemRegistry.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Item registry", PatchHealthState.Failed, e.Message);
            }
            try
            {
                MissionSync.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Missions", PatchHealthState.Failed, e.Message);
            }
            try
            {
                MissionReworkCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Mission Rework", PatchHealthState.Failed, e.Message);
            }
            try
            {
                MooringLineFixCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Mooring Line Fix", PatchHealthState.Failed, e.Message);
            }
            try
            {
                CrewMusic.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Crew music", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BetterTablesCompat.Init();
                BetterTablesCompat.ApplyPatches(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Better Tables", PatchHealthState.Failed, e.Message);
            }
            // Before Better Stoves, which asks whether Vittles is ready.
            try
            {
                VittlesCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Vittles", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BetterStovesCompat.Init();
                BetterStovesCompat.ApplyPatches(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Better Stoves", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BetterStovesDoorCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Better Stoves oven door", PatchHealthState.Failed, e.Message);
            }
            try
            {
                HangingHammocksCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Hanging Hammocks", PatchHealthState.Failed, e.Message);
            }
            try
            {
                BetterFishingCompat.Init(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Better Fishing", PatchHealthState.Failed, e.Message);
            }
            try
            {
                AlarmClockCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Alarm Clock", PatchHealthState.Failed, e.Message);
            }
            try
            {
                EconomicEventsCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Economic Events", PatchHealthState.Failed, e.Message);
            }
            try
            {
                SailCustomizationCompat.Init();
            }
            catch (Exception e)
            {
                PatchHealth.Set("Sail Customization", PatchHealthState.Failed, e.Message);
            }
            try
            {
                NandCommandCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("NANDCommand", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ShipShuffleCompat.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Ship Shuffle", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ThrowingHooksCompat.Init(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Throwing Hooks", PatchHealthState.Failed, e.Message);
            }
            try
            {
                VirtualCrewCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Virtual Crew", PatchHealthState.Failed, e.Message);
            }
            try
            {
                SeaLifeCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Sea Life", PatchHealthState.Failed, e.Message);
            }
            try
            {
                SailorsKeepsakesCompat.Init();
                SailorsKeepsakesCompat.ApplyPatches(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Sailor's Keepsakes", PatchHealthState.Failed, e.Message);
            }
            try
            {
                TerraIncognitaCompat.Install(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Terra Incognita", PatchHealthState.Failed, e.Message);
            }
            try
            {
                ScrambledSeasCompat.Apply(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Scrambled Seas", PatchHealthState.Failed, e.Message);
            }
            try
            {
                // The Veil Piercer's package; its plug-in class sets its boat up.
                ShatteredSeasCompat.Apply(harmony, "Shattered Seas", ModCatalog.ShatteredSeasGuid, "ShatteredSeas.Plugin");
            }
            catch (Exception e)
            {
                PatchHealth.Set("Shattered Seas", PatchHealthState.Failed, e.Message);
            }
            // Another plug-in's patches, when it is installed; it keeps its own errors.
            KemyFurnitureCompat.Init();
            KemyFurnitureCompat.ApplyPatches(harmony);

            var host = new GameObject("SailwindCoop");
            DontDestroyOnLoad(host);
            host.AddComponent<CoopBehaviour>();
            // Climate's and Better Storm's syncs are the session's own objects, made with the behaviour's link.
            try
            {
                CoopBehaviour.Instance.Climate.InstallPatches(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Climate", PatchHealthState.Failed, e.Message);
            }
            try
            {
                CoopBehaviour.Instance.BetterStorm.InstallPatches(harmony);
            }
            catch (Exception e)
            {
                PatchHealth.Set("Better Storm", PatchHealthState.Failed, e.Message);
            }
            Logger.LogInfo(Name + " " + Version + " (" + Guid + ") loaded");
        }
    }
}
