// Stand-in for the Mission Rework mod (a BepInEx plug-in): its staging of mission goods. Goods left
// lying at the mission office of their destination, within the staging radius (wider than the
// game's own reach), are staged there (MissionPatches.portLists, by port index), and the mission
// details' button at that office hands the mission's staged goods over.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MissionRework
{
    [BepInPlugin("com.nandbrew.missionrework", "Mission Rework", "1.0.0")]
    public class MissionReworkPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.nandbrew.missionrework").Patch(AccessTools.Method(typeof(MissionDetailsUI), nameof(MissionDetailsUI.ClickButton)),
                prefix: new HarmonyMethod(typeof(MissionPatches), nameof(MissionPatches.HandOver)));
        }

        private void Update() => MissionPatches.Stage();
    }

    public static class MissionPatches
    {
        /// <summary>How far from the office staged goods may lie, in metres.</summary>
        private const float StagingRadius = 15f;

        /// <summary>The goods staged at each port, by port index; the lists are refilled in place.</summary>
        public static Dictionary<int, List<Good>> portLists = new Dictionary<int, List<Good>>();

        /// <summary>Stages the mission goods lying (not held) near the office of their destination.</summary>
        internal static void Stage()
        {
            foreach (List<Good> staged in portLists.Values) staged.Clear();
            Good[] goods = Object.FindObjectsOfType<Good>();
            foreach (PortDude office in Object.FindObjectsOfType<PortDude>())
            {
                Port port = office.GetPort();
                if (port == null) continue;
                if (!portLists.TryGetValue(port.portIndex, out List<Good> staged))
                    portLists[port.portIndex] = staged = new List<Good>();
                foreach (Good good in goods)
                {
                    Mission mission = good.GetAssignedMission();
                    ShipItem item = good.GetComponent<ShipItem>();
                    if (mission != null && mission.destinationPort == port && item != null && item.held == null
                        && Vector3.Distance(good.transform.position, office.transform.position) <= StagingRadius)
                        staged.Add(good);
                }
            }
        }

        /// <summary>
        /// The details' button at a mission's destination office hands over its staged goods and
        /// closes the panel. A click another patch took already is left alone.
        /// </summary>
        internal static bool HandOver(bool __runOriginal, bool ___clickable, bool ___mapZoomedIn, Mission ___currentMission, GameObject ___UI)
        {
            if (!__runOriginal || !___UI.activeSelf || !___clickable || ___mapZoomedIn || ___currentMission == null
                || ___currentMission.missionIndex < 0 || MissionListUI.instance == null) return __runOriginal;
            PortDude office = Traverse.Create(MissionListUI.instance).Field<PortDude>("currentPortDude").Value;
            Port port = ___currentMission.destinationPort;
            if (office == null || port == null || office.GetPort() != port || !portLists.TryGetValue(port.portIndex, out List<Good> staged))
                return true;
            bool handed = false;
            foreach (Good good in staged.ToArray())
            {
                if (good == null || good.GetAssignedMission() != ___currentMission) continue;
                good.Deliver();
                handed = true;
            }
            if (!handed) return true;
            ___UI.SetActive(false);
            return false;
        }
    }
}
