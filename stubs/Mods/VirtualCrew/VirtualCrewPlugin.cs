// Stand-in for the Virtual Crew mod (a BepInEx plug-in): the plug-in, its crew manager (the "virtual
// crew" object) and its hooks on the game's save. The crew is hired for a salary paid from the purse
// each new day; a crew ordered to bail scoops water out of the boat's hull stroke by stroke; the
// supercargo sells a cargo at a port's market when the market pays enough. The crew and its pay are
// kept in the mod's own save beside the world's (ModSaveBackups.ModSave).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ModSaveBackups;
using UnityEngine;

namespace SailwindVirtualCrew
{
    [BepInPlugin("com.rensanex.virtualcrew", "Virtual Crew", "1.0.0")]
    public class VirtualCrewPlugin : BaseUnityPlugin
    {
        internal static PluginInfo PluginInfo;

        private void Awake()
        {
            PluginInfo = Info;
            var harmony = new Harmony("com.rensanex.virtualcrew");
            harmony.Patch(AccessTools.Method(typeof(SaveLoadManager), nameof(SaveLoadManager.LoadModData)),
                postfix: new HarmonyMethod(typeof(SaveLoadPatches), nameof(SaveLoadPatches.AfterLoadModData)));
            harmony.Patch(AccessTools.Method(typeof(SaveLoadManager), nameof(SaveLoadManager.SaveGame)),
                postfix: new HarmonyMethod(typeof(SaveLoadPatches), nameof(SaveLoadPatches.AfterSaveGame)));
            var crew = new GameObject("virtual crew");
            DontDestroyOnLoad(crew);
            crew.AddComponent<VirtualCrewManager>();
        }
    }

    /// <summary>The crew's part of the game's load and save.</summary>
    public static class SaveLoadPatches
    {
        internal static void AfterLoadModData() => DoLoad();

        internal static void AfterSaveGame() => DoSave();

        /// <summary>The world's crew and pay come from the mod's save; a world with none has no crew.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoLoad()
        {
            VirtualCrewManager manager = VirtualCrewManager.Instance;
            if (manager == null) return;
            if (!ModSave.Load(VirtualCrewPlugin.PluginInfo, out CrewSaveData save) || save == null) save = new CrewSaveData();
            manager.RestoreShipCrew(save.crew);
            var cargo = new Dictionary<int, CargoPaySaveData>();
            foreach (CargoPaySaveData record in save.cargoPay) cargo[record.instanceId] = record;
            manager.RestorePayData(save.totalSalaryPay, save.totalSharePay, cargo);
            Debug.Log("[Virtual Crew] loaded a crew of " + manager.Crew.Count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSave()
        {
            VirtualCrewManager manager = VirtualCrewManager.Instance;
            if (manager == null) return;
            var save = new CrewSaveData
            {
                totalSalaryPay = manager.TotalSalaryPay,
                totalSharePay = manager.TotalSharePayByCurrency,
                cargoPay = new List<CargoPaySaveData>(manager.CargoPayRecords.Values),
            };
            foreach (Crewman member in manager.Crew) save.crew.Add(member.ToSaveData());
            ModSave.Save(VirtualCrewPlugin.PluginInfo, save);
        }
    }

    /// <summary>What the mod's save holds of a world's crew.</summary>
    [Serializable]
    public class CrewSaveData
    {
        public List<CrewmanSaveData> crew = new List<CrewmanSaveData>();
        public int totalSalaryPay;
        public int[] totalSharePay = new int[3];
        public List<CargoPaySaveData> cargoPay = new List<CargoPaySaveData>();
    }

    [Serializable]
    public class CrewmanSaveData
    {
        public string name;
        /// <summary>What the crewman is paid each day, in the purse's first currency.</summary>
        public int salary;
    }

    /// <summary>A cargo the crew is owed a share of when it is sold.</summary>
    [Serializable]
    public class CargoPaySaveData
    {
        /// <summary>The cargo item's saveable instance id.</summary>
        public int instanceId;
        public int currency;
        public int share;
    }

    public class Crewman
    {
        public string name;
        public int salary;

        public CrewmanSaveData ToSaveData() => new CrewmanSaveData { name = name, salary = salary };
    }
}
