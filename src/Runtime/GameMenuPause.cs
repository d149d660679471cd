using System;
using HarmonyLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The game's own menu stops the world while it is open. In a co-op session the world goes on
    /// for everyone else, so the stop is undone and only the local player's movement is held
    /// while a world menu shows.
    /// </summary>
    internal static class GameMenuPause
    {
        /// <summary>The pages the game opens over a world in play.</summary>
        private static readonly string[] WorldPages = { "settingsUI", "recoveryUI", "confirmQuitUI" };

        private static float _timeScaleBeforeMenu = 1f;

        /// <summary>A session is running, hosted or joined.</summary>
        public static bool InSession
        {
            get
            {
                CoopNet net = CoopBehaviour.Instance?.Net;
                return net != null && net.State == LinkState.Connected && (net.Role == Role.Host || net.Role == Role.Client);
            }
        }

        /// <summary>The player's own world is being saved before a join.</summary>
        public static bool SavingOwnWorld => CoopBehaviour.Instance?.SavingBeforeJoin == true;

        /// <summary>The menu is open over a shared world: the player stays where it is.</summary>
        public static bool HoldsMovement => InSession && GameState.playing && GameState.inCursorMenu;

        /// <summary>One of the game's pages is open over the world in play.</summary>
        public static bool HasOpenWorldMenu(StartMenu menu)
        {
            if (menu == null || !GameState.playing) return false;
            foreach (string name in WorldPages)
                if (AccessTools.Field(typeof(StartMenu), name)?.GetValue(menu) is GameObject page && page.activeInHierarchy)
                    return true;
            return false;
        }

        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            foreach (string method in new[] { "GameToSettings", "SettingsToGame" })
                hooks.Install(typeof(StartMenu), method, Type.EmptyTypes, target => harmony.Patch(target,
                    new HarmonyMethod(typeof(GameMenuPause), nameof(BeforeMenuSwitch)),
                    new HarmonyMethod(typeof(GameMenuPause), nameof(AfterMenuSwitch))));
            PatchHealth.Report("Menu pause", hooks);
        }

        /// <summary>
        /// A stopped clock that no world pause explains is the menu's own stop, made while playing
        /// alone before a session began from the menu.
        /// </summary>
        private static bool MenuStoppedClock => Time.timeScale == 0f && CoopBehaviour.Instance?.WorldGameplayPaused != true;

        /// <summary>The clock from before the menu's own stop is kept.</summary>
        private static void BeforeMenuSwitch()
        {
            if (!MenuStoppedClock) _timeScaleBeforeMenu = Time.timeScale;
        }

        /// <summary>A session begun under the open menu goes at the clock from before the menu's own stop.</summary>
        internal static void AfterSessionStart()
        {
            if (MenuStoppedClock) AfterMenuSwitch();
        }

        /// <summary>In a session the world's clock is left as it was, whatever the menu did to it.</summary>
        private static void AfterMenuSwitch()
        {
            if (InSession) Time.timeScale = _timeScaleBeforeMenu;
        }
    }
}
