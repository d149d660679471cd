/*
 * Shares forage-spot takes between connected machines. The Harmony prefix and postfix on
 * WorldItemSpawner.Update notice when the local player's held item leaves a spawner's slot.
 * ForageSync then broadcasts that spawner's index with the cooldown the game wrote into
 * ItemSpawners.cooldowns. Receivers write the cooldown and remove the loose item; the host also
 * relays the message to the other peers. An item with a non-kinematic body is removed through a
 * static set that the next PreUpdate for that spawner consumes. Guests buffer received cooldowns
 * and rewrite them from the LoadGame postfix, and they skip the floating-item spawner's Update
 * entirely.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Forage spots (WorldItemSpawner): a take on one machine is shared with all others.
    public sealed class ForageSync
    {
        /// <summary>
        /// Set by the constructor; the static patches reach the live instance only through this, so
        /// each hook does nothing while it is null.
        /// </summary>
        public static ForageSync Instance { get; private set; }

        private readonly CoopNet _net;
        // Takes seen on the wire before LocalSave load resets ItemSpawners.cooldowns.
        private readonly Dictionary<int, float> _receivedTakes = new Dictionary<int, float>();

        public ForageSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        /// <summary>
        /// True whenever the link is connected and the role is host or client; the forage hooks act
        /// only in this state.
        /// </summary>
        internal bool Active =>
            _net.Role != Role.Standalone
            && _net.State == LinkState.Connected;
        internal bool IsGuest => _net.Role == Role.Client;

        /// <summary>
        /// Called from PostUpdate once the local player has taken a spawner's item. It stops
        /// silently when ItemSpawners or its cooldown array is missing or the index falls outside
        /// it.
        /// </summary>
        internal void OnLocalTaken(int spawner, ShipItem item)
        {
            if (!Active) return;

            if (!ForagePatches.TryGetCooldown(spawner, out float cooldown)) return;

            // Ship whatever cooldown value resulted from the take.
            _net.Broadcast(new ForageTakenMsg { Spawner = spawner, Cooldown = cooldown },
                DeliveryMethod.ReliableOrdered);

            // The item now in the player's hand is reported to ItemSync, if present, as authored
            // by this machine.
            if (item != null) ItemSync.Instance?.NotifyClientAuthored(item);

            Log($"took spot={spawner} cooldown={cooldown:0}" +
                (item != null ? $" '{item.name}'" : ""));
        }

        public void OnForageTaken(ForageTakenMsg msg, NetPeer fromPeer)
        {
            try
            {
                // The host relays before applying, so other guests still get the take when this
                // machine has no such spot.
                if (_net.Role == Role.Host) _net.RelayExcept(msg, fromPeer, DeliveryMethod.ReliableOrdered);

                // Only guests buffer takes, one per spawner: two takes at spot 7 leave only the
                // later cooldown.
                if (_net.Role == Role.Client)
                    _receivedTakes[msg.Spawner] = msg.Cooldown;

                // The cooldown is written before the item is removed; an index this machine cannot
                // hold is logged and removal is skipped.
                if (!ForagePatches.SetCooldown(msg.Spawner, msg.Cooldown))
                {
                    Plugin.Logger.LogInfo($"[ForageSync] role={_net.Role} no spot {msg.Spawner}");
                    return;
                }

                string destroyed = ForagePatches.RemoveSpawned(msg.Spawner);

                Log($"spot={msg.Spawner} taken elsewhere, cooldown={msg.Cooldown:0}" +
                    (destroyed != null ? $", {destroyed}" : ""));
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning($"[ForageSync] OnForageTaken: {ex.Message}"); }
        }

        /// <summary>
        /// Reached through PostLoadGame. It rewrites each buffered take on a guest, then empties
        /// the buffer, so each take is applied once after a load.
        /// </summary>
        internal void AfterSaveLoaded()
        {
            if (_net.Role != Role.Client || _receivedTakes.Count == 0) return;
            int applied = 0;
            foreach (KeyValuePair<int, float> kv in _receivedTakes)
                if (ForagePatches.SetCooldown(kv.Key, kv.Value)) applied++;
            Log($"save loaded: wrote {applied} of {_receivedTakes.Count} takes received before it");
            _receivedTakes.Clear();
        }

        /// <summary>
        /// Empties the guest's buffered takes and every pending deferred removal.
        /// </summary>
        public void Clear()
        {
            _receivedTakes.Clear();
            ForagePatches.ClearDeferred();
        }

        private static void Log(string text)
        {
            Plugin.Logger.LogInfo($"[ForageSync] {text}");
        }
    }

    public static class ForagePatches
    {
        private static System.Type _spawnerType;
        /// <summary>
        /// Filled by Apply through AccessTools. Both refs read and write the spawner's private
        /// fields by reference, so `_item(x) = null` empties that spawner's slot.
        /// </summary>
        private static AccessTools.FieldRef<object, ShipItem> _item;
        private static AccessTools.FieldRef<object, int> _index;
        private static readonly HashSet<int> _deferred = new HashSet<int>();

        public static void Apply(Harmony harmony)
        {
            // The floating spawner is looked up by name and hooked only when found; its absence is
            // not an error.
            System.Type floater = typeof(WorldItemSpawner).Assembly
                .GetType("RandomFloatingItemSpawner");
            if (floater != null)
            {
                var floats = new PatchHookCatalog();
                floats.Install(floater, "Update", System.Type.EmptyTypes, m =>
                    harmony.Patch(m, prefix: new HarmonyMethod(
                        typeof(ForagePatches), nameof(PreFloatingUpdate))));
                PatchHealth.Report("Floating items", floats);
            }

            _spawnerType = AccessTools.TypeByName("WorldItemSpawner");
            // Throws before any WorldItemSpawner hook is installed, though the floating-item hook
            // may already be in place.
            if (_spawnerType == null) throw new System.MissingMemberException("WorldItemSpawner (game 0.40 forage spots)");
            _item = AccessTools.FieldRefAccess<ShipItem>(_spawnerType, "item");
            _index = AccessTools.FieldRefAccess<int>(_spawnerType, "itemSpawnerIndex");

            MethodInfo update = AccessTools.Method(_spawnerType, "Update");
            if (update == null) throw new System.MissingMethodException("WorldItemSpawner.Update");
            // The prefix hands the held item to the postfix through __state; the postfix checks
            // whether Update emptied the slot.
            harmony.Patch(update,
                prefix: new HarmonyMethod(typeof(ForagePatches), nameof(PreUpdate)),
                postfix: new HarmonyMethod(typeof(ForagePatches), nameof(PostUpdate)));

            // The LoadGame hook is optional: a failure is logged, and health reports 1 of 2 hooks
            // instead of 2.
            bool loadPatched = false;
            try
            {
                MethodInfo loadGame = AccessTools.Method(typeof(SaveLoadManager), "LoadGame", new[] { typeof(int) });
                if (loadGame != null)
                {
                    harmony.Patch(loadGame,
                        postfix: new HarmonyMethod(typeof(ForagePatches), nameof(PostLoadGame)));
                    loadPatched = true;
                }
            }
            catch (System.Exception ex)
            {
                Warn($"LoadGame: {ex.Message}");
            }

            Plugin.Logger.LogInfo($"[ForagePatches] WorldItemSpawner.Update patched, LoadGame={loadPatched}");
            PatchHealth.Report("Forage", loadPatched ? 2 : 1, 2);
        }

        // ── RandomFloatingItemSpawner.Update ─────────────────────────────────
        // The host owns the floating items; a guest does not run the spawner.

        private static bool PreFloatingUpdate()
        {
            // Returning false skips the original Update only on a guest; with no ForageSync
            // instance the spawner runs normally.
            return ForageSync.Instance?.IsGuest != true;
        }
        private static void PreUpdate(object __instance, out ShipItem __state)
        {
            // Null tells PostUpdate there is nothing to check; it is set first so every early
            // return leaves a value.
            __state = null;
            try
            {
                ForageSync s = ForageSync.Instance;
                if (s == null || !s.Active) return;
                ShipItem item = _item(__instance);
                if (item == null) return;
                // A removal deferred by RemoveSpawned: destroy the item now unless it is held.
                if (_deferred.Count > 0 && _deferred.Remove(_index(__instance)) && item.held == null)
                {
                    _item(__instance) = null;
                    UnityEngine.Object.Destroy(item.gameObject);
                    return;
                }
                // Only a held item is remembered, because a take shows as a held item whose slot
                // Update then clears.
                if (item.held != null) __state = item;
            }
            catch (System.Exception ex) { Warn($"PreUpdate: {ex.Message}"); }
        }

        private static void PostUpdate(object __instance, ShipItem __state)
        {
            try
            {
                if (__state == null) return;
                // A slot that still holds an item means no take happened this frame.
                if (_item(__instance) != null) return;
                // The local player picked this spawner's item up (TakeByWalking nulled it).
                ForageSync.Instance?.OnLocalTaken(_index(__instance), __state);
            }
            catch (System.Exception ex) { Warn($"PostUpdate: {ex.Message}"); }
        }

        private static void PostLoadGame()
        {
            try
            {
                ForageSync.Instance?.AfterSaveLoaded();
            }
            catch (System.Exception ex) { Warn($"PostLoadGame: {ex.Message}"); }
        }

        // ── cooldown access ─────────────────────────────────────────────────

        internal static bool TryGetCooldown(int spawner, out float cooldown)
        {
            cooldown = 0f;
            // A missing ItemSpawners instance or array, or an index that is negative or at least
            // the length (12 for a 12-entry array), yields false with cooldown 0.
            float[] cooldowns = ItemSpawners.instance != null ? ItemSpawners.instance.cooldowns : null;
            if (cooldowns == null || spawner < 0 || spawner >= cooldowns.Length) return false;
            cooldown = cooldowns[spawner];
            return true;
        }

        /// <summary>
        /// Same bounds rules as TryGetCooldown; callers treat false as "no such spot here".
        /// </summary>
        internal static bool SetCooldown(int spawner, float cooldown)
        {
            float[] cooldowns = ItemSpawners.instance != null ? ItemSpawners.instance.cooldowns : null;
            if (cooldowns == null || spawner < 0 || spawner >= cooldowns.Length) return false;
            cooldowns[spawner] = cooldown;
            return true;
        }

        // Removes the loose spawned item object(s) for this spawner without going through
        // WorldItemSpawner.DestroyItem (which would write THIS client's backward-converted
        // cooldown and clobber the host's authoritative value).
        internal static string RemoveSpawned(int spawner)
        {
            if (_spawnerType == null || _item == null) return null;
            // Scans every live WorldItemSpawner and acts only on the first with a matching index;
            // returns null when none matches or its slot is empty or held.
            foreach (UnityEngine.Object spawnerObj in UnityEngine.Object.FindObjectsOfType(_spawnerType))
            {
                if (_index(spawnerObj) != spawner) continue;
                ShipItem current = _item(spawnerObj);
                if (current == null || current.held != null) return null;

                // An item with a non-kinematic body is removed on the spawner's next Update;
                // any other item is destroyed now.
                ItemRigidbody view = current.GetItemRigidbody();
                // For such an item only the index is recorded; PreUpdate on that spawner's next
                // Update destroys it if it is not held by then.
                if (view != null && !view.debugForceKinematic)
                {
                    _deferred.Add(spawner);
                    return $"removal of '{current.name}' deferred to the next frame";
                }

                // The slot is emptied before Destroy so PostUpdate and later scans no longer see
                // this item under the spawner.
                _item(spawnerObj) = null;
                string name = current.name;
                UnityEngine.Object.Destroy(current.gameObject);
                return $"removed '{name}'";
            }
            return null;
        }

        // A session boundary drops every pending removal.
        internal static void ClearDeferred() { _deferred.Clear(); }

        private static void Warn(string text) { Plugin.Logger.LogWarning($"[ForagePatches] {text}"); }
    }
}
