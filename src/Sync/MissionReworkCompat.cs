/*
 * Lets Mission Rework's staged-good turn-ins work for co-op clients by sending them to the host as
 * delivery requests. Install finds the plugin, reads its per-port staging dictionary and two UI
 * fields by reflection, and patches the mission button and Good.Deliver. Ready is set only after
 * those steps succeed. On a client, the button prefix finds staged goods at the open office's port
 * that belong to the shown mission and asks MissionSync to deliver them. The postfix then restores
 * clickability as recorded by the prefix.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal static class MissionReworkCompat
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; if the plugin is absent, Install returns early
        /// and Ready stays false.
        /// </summary>
        internal const string Guid = "com.nandbrew.missionrework";
        internal static bool Ready { get; private set; }

        private static Dictionary<int, List<Good>> _staged;
        private static FieldInfo _currentOffice;
        private static FieldInfo _detailsUi;
        /// <summary>
        /// Carries the prefix's decision to the postfix; RestoreClickable false leaves the button
        /// disabled after a successful request.
        /// </summary>
        private struct ClickGuard
        {
            public bool RestoreClickable;
            public bool PreviousClickable;
        }
        private static CoopNet Net => CoopBehaviour.Instance?.Net;
        /// <summary>
        /// On the host this is whether the compat layer installed; on a client it is the host's
        /// advertised MissionRework feature bit.
        /// </summary>
        internal static bool HostUsesStaging => Net?.Role == Role.Host ? Ready :
            (Net?.HostModFeatures & ModFeatures.MissionRework) == ModFeatures.MissionRework;

        internal static void Install(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo plugin) || plugin.Instance == null) return;

            Type patches = plugin.Instance.GetType().Assembly
                .GetType("MissionRework.MissionPatches", true);
            _staged = AccessTools.DeclaredField(patches, "portLists")?.GetValue(null)
                as Dictionary<int, List<Good>>;
            _currentOffice = AccessTools.DeclaredField(typeof(MissionListUI), "currentPortDude");
            _detailsUi = AccessTools.Field(typeof(MissionDetailsUI), "UI");
            var clickButton = AccessTools.DeclaredMethod(
                typeof(MissionDetailsUI), "ClickButton", Type.EmptyTypes);
            // _detailsUi is not required here; BeforeClick checks it for null and then just skips
            // hiding the panel.
            if (_staged == null || _currentOffice == null || clickButton == null)
                throw new MissingMemberException("Mission Rework's staging area or mission button changed.");

            harmony.Patch(clickButton,
                prefix: new HarmonyMethod(typeof(MissionReworkCompat), nameof(BeforeClick)) { priority = Priority.High },
                postfix: new HarmonyMethod(typeof(MissionReworkCompat), nameof(AfterClick)));
            // This patch is optional, and Priority.Last orders this prefix after other prefixes on
            // Deliver.
            var deliver = AccessTools.Method(typeof(Good), nameof(Good.Deliver), Type.EmptyTypes);
            if (deliver != null)
                harmony.Patch(deliver,
                    prefix: new HarmonyMethod(typeof(MissionReworkCompat), nameof(BeforeGoodDeliver))
                    { priority = Priority.Last });
            Ready = true;
        }

        /// <summary>
        /// Returning false skips the original Deliver on a connected client unless
        /// InteractionContext.Suppressed is set; on an exception the original runs.
        /// </summary>
        private static bool BeforeGoodDeliver()
        {
            try
            {
                if (MissionSync.Instance?.IsConnectedClient == true &&
                    !InteractionContext.Suppressed) return false;
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[MissionRework] BeforeGoodDeliver: " + e.Message); }
            return true;
        }

        private static bool BeforeClick(MissionDetailsUI __instance, ref bool ___clickable,
            bool ___mapZoomedIn, Mission ___currentMission, out ClickGuard __state)
        {
            __state = default;
            MissionSync sync = MissionSync.Instance;
            bool client = Ready && sync?.IsConnectedClient == true;
            // Leaves the game's click alone unless a connected client clicks an enabled, unzoomed
            // details view showing a mission with a non-negative index.
            if (!client || !___clickable || ___mapZoomedIn || ___currentMission == null ||
                ___currentMission.missionIndex < 0) return true;

            try
            {
                Port port = ___currentMission.destinationPort;
                PortDude office = MissionListUI.instance == null ? null :
                    _currentOffice.GetValue(MissionListUI.instance) as PortDude;
                // Handles only the case where the open office belongs to the mission's destination
                // port and Mission Rework has goods staged for that port index.
                if (port == null || office == null || office.GetPort() != port ||
                    !_staged.TryGetValue(port.portIndex, out List<Good> staged))
                    return true;

                int mission = ___currentMission.missionIndex;
                bool relevant = false;
                bool delivered = false;
                // A good counts if it is tagged "Good" and assigned to this mission index; for
                // mission 3 with goods assigned to 3 and 5, only the first is requested. delivered
                // becomes true if any request returns true.
                foreach (Good good in staged)
                {
                    if (good == null || !good.CompareTag("Good")) continue;
                    Mission assigned = good.GetAssignedMission();
                    if (assigned == null || assigned.missionIndex != mission) continue;
                    relevant = true;
                    if (HostUsesStaging)
                        delivered |= sync.RequestDeliver(
                            good.GetComponent<ShipItem>(), port.portIndex, migrantCheck: false,
                            quantityOverride: 0, skipMissionRework: true);
                }
                // With no matching goods, the original click runs unchanged.
                if (!relevant) return true;

                bool keepClickable = false;
                if (HostUsesStaging)
                {
                    // Hiding the panel and keeping clickable false stops a second click from
                    // sending the same goods again.
                    if (delivered && _detailsUi?.GetValue(__instance) is GameObject ui)
                    {
                        ui.SetActive(false);
                        keepClickable = true;
                    }
                }
                else
                {
                    // The host cannot take staged goods, so the click is swallowed with a notice
                    // instead of delivering locally.
                    NotificationUi.instance?.ShowNotification("The host does not use Mission Rework.");
                }
                __state = new ClickGuard { RestoreClickable = !keepClickable, PreviousClickable = ___clickable };
                // Every skip path disables the button; AfterClick decides whether the earlier
                // value comes back.
                ___clickable = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[MissionRework] Could not request delivery: " + e.Message);
                // On failure the click is still swallowed, but the postfix restores clickability.
                __state = new ClickGuard { RestoreClickable = true, PreviousClickable = ___clickable };
                ___clickable = false;
                return false;
            }
        }

        /// <summary>
        /// Harmony runs this even when the prefix skipped the original; the default state
        /// (RestoreClickable false) leaves clickable untouched.
        /// </summary>
        private static void AfterClick(ref bool ___clickable, ClickGuard __state)
        {
            if (__state.RestoreClickable) ___clickable = __state.PreviousClickable;
        }
    }
}
