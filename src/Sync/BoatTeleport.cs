using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// "Teleport to boat": takes a player who is off its boat (swept overboard, stranded ashore)
    /// back aboard, through the game's own embarker as a cross-frame sit does. The boat is the one
    /// the player last stood on, else the nearest one.
    /// </summary>
    internal sealed class BoatTeleport
    {
        private static readonly object BoxedFrameDelay = 2;

        // The game's embarker keeps these private; the names are the ones PlayerSit reaches.
        private static readonly FieldInfo FieldCurrentBoat = AccessTools.Field(typeof(PlayerEmbarkerNew), "currentBoat");
        private static readonly FieldInfo FieldFrameDelay = AccessTools.Field(typeof(PlayerEmbarkerNew), "frameDelay");
        private static readonly MethodInfo MethodTeleportToWalkCol = AccessTools.Method(typeof(PlayerEmbarkerNew), "TeleportToWalkCol", Type.EmptyTypes);
        private static readonly MethodInfo MethodPlayerEmbark = AccessTools.Method(typeof(PlayerEmbarkerNew), "PlayerEmbark", Type.EmptyTypes);

        private PlayerEmbarkerNew _embarker;
        /// <summary>The boat the player stood on last, kept while it is ashore.</summary>
        private Transform _lastBoat;

        /// <summary>
        /// A world is played, the player is not in bed, and it is off its boat while there is a
        /// boat to go to.
        /// </summary>
        internal bool Available =>
            GameState.playing && !GameState.currentlyLoading && !GameState.inBed &&
            GameState.currentBoat == null && Embarker() != null && Target(out _) != null;

        /// <summary>Remembers the boat the player is on; once per frame.</summary>
        internal void Tick()
        {
            if (!GameState.playing)
            {
                // Another world's boat is no place to go back to.
                _lastBoat = null;
                return;
            }
            if (!GameState.currentlyLoading && GameState.currentBoat != null) _lastBoat = GameState.currentBoat;
        }

        /// <summary>Puts the player on the deck of its boat; nothing when the teleport is not available.</summary>
        internal void Request()
        {
            if (!Available) return;
            PlayerEmbarkerNew emb = Embarker();
            Transform boat = Target(out BoatEmbarkCollider trigger);
            if (emb.playerObserver == null || FieldCurrentBoat == null || MethodTeleportToWalkCol == null || MethodPlayerEmbark == null)
            {
                Plugin.Logger?.LogWarning("[Teleport] the game's embarker lacks the members the teleport uses");
                return;
            }
            try
            {
                // The observer goes to the boat's embark trigger, over its deck; the game then
                // moves the body onto the walk collider there and takes it aboard.
                emb.playerObserver.position = trigger.transform.position;
                FieldCurrentBoat.SetValue(emb, new EmbarkBoat(boat, trigger.walkCollider));
                MethodTeleportToWalkCol.Invoke(emb, null);
                MethodPlayerEmbark.Invoke(emb, null);
                emb.debugOutCurrentBoat = boat;
                // The embarker's trigger checks wait until the moved body is settled there.
                FieldFrameDelay?.SetValue(emb, BoxedFrameDelay);
                Physics.SyncTransforms();
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[Teleport] the teleport to " + boat.name + " failed: " + ex.Message);
                return;
            }
            // Judged by where the body ended up, not by the calls.
            if (emb.transform.parent == trigger.walkCollider && GameState.currentBoat == boat)
                Plugin.Logger?.LogInfo("[Teleport] the player is back aboard " + boat.name);
            else
                Plugin.Logger?.LogWarning("[Teleport] the player did not come aboard " + boat.name);
        }

        private PlayerEmbarkerNew Embarker()
        {
            if (_embarker == null)
                _embarker = UnityEngine.Object.FindObjectOfType<PlayerEmbarkerNew>();
            return _embarker;
        }

        /// <summary>
        /// The boat to go to and its embark trigger: the boat stood on last, else the one nearest
        /// the player; only a boat whose walk collider can be found. Null when there is none.
        /// </summary>
        private Transform Target(out BoatEmbarkCollider trigger)
        {
            trigger = null;
            if (_lastBoat != null && _lastBoat.gameObject.activeInHierarchy)
            {
                trigger = EmbarkTriggerOf(_lastBoat);
                if (trigger != null) return _lastBoat;
            }
            PlayerEmbarkerNew emb = Embarker();
            if (emb == null) return null;
            Vector3 from = emb.transform.position;
            Transform nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Transform boat in BoatLocator.FindBoats())
            {
                BoatEmbarkCollider boatTrigger = EmbarkTriggerOf(boat);
                if (boatTrigger == null) continue;
                float distance = Vector3.Distance(boat.position, from);
                if (distance >= nearestDistance) continue;
                nearest = boat;
                nearestDistance = distance;
                trigger = boatTrigger;
            }
            return nearest;
        }

        /// <summary>
        /// As PlayerSit finds a hull's walk copy: only direct children of the hull are checked, and
        /// the first with an active walk collider wins.
        /// </summary>
        private static BoatEmbarkCollider EmbarkTriggerOf(Transform hull)
        {
            foreach (var cv in hull.GetComponentsInChildren<BoatEmbarkCollider>(true))
            {
                if (cv == null || cv.transform.parent != hull) continue;
                if (cv.walkCollider == null || !cv.walkCollider.gameObject.activeInHierarchy) continue;
                return cv;
            }
            return null;
        }
    }
}
