/*
 * Keeps a port mod's dry dock in the same open or closed state on the host and on every client.
 * The host treats the dock as closed when its own shipyard is at the dock or when any client
 * reports being in it; it applies that state and broadcasts it whenever it changes. Each client
 * reports its own in-dock state and applies the host's answer, and its own presence always forces
 * the dock closed for itself. Init must locate the mod's static dock field first; until it does,
 * Ready is false and every entry point returns. Tick runs at most four times a second, and
 * incoming changes reset that throttle so the next Tick acts at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal static class BetterPortsDockSync
    {
        private const string RequiredMod = "com.winter.betterports";
        /// <summary>
        /// Net ids of clients whose last report said they are in the dock; only the host fills it.
        /// </summary>
        private static readonly HashSet<uint> _remoteInDock = new HashSet<uint>();
        private static FieldInfo _dryDock;
        private static bool? _clientSentInDock;
        /// <summary>
        /// Stays null until the host's first message arrives, and until then the client relies on
        /// its own presence alone.
        /// </summary>
        private static bool? _remoteClosed;
        /// <summary>
        /// The last closed state the host broadcast; together with _lastDock it limits sends to
        /// changes of state or of the dock object.
        /// </summary>
        private static bool? _appliedClosed;
        private static float _nextCheck;
        private static GameObject _lastDock;
        private static CoopLog.Repeat _faults = new CoopLog.Repeat();
        internal static bool Ready => _dryDock != null;
        private static CoopNet Net => CoopBehaviour.Instance?.Net;

        /// <summary>
        /// Does nothing if the mod is not loaded. If the mod is loaded but the field is missing,
        /// not static or not a GameObject, it throws, and Ready stays false because _dryDock was
        /// cleared first.
        /// </summary>
        internal static void Init()
        {
            _dryDock = null;
            if (!Chainloader.PluginInfos.TryGetValue(RequiredMod, out PluginInfo plugin) || plugin?.Instance == null)
                return;
            Type type = plugin.Instance.GetType().Assembly.GetType("BetterPorts.Patches");
            FieldInfo field = type != null ? AccessTools.Field(type, "drydock") : null;
            if (field == null || !field.IsStatic || field.FieldType != typeof(GameObject))
                throw new MissingFieldException("BetterPorts.Patches", "drydock");
            _dryDock = field;
        }

        internal static void Reset()
        {
            _remoteInDock.Clear();
            _clientSentInDock = null;
            _remoteClosed = null;
            _appliedClosed = null;
            _lastDock = null;
            _nextCheck = 0f;
            _faults = new CoopLog.Repeat();
        }

        /// <summary>
        /// Zero is never a valid actor id. Clearing _nextCheck makes the next Tick recompute the
        /// state and broadcast it after a player is removed.
        /// </summary>
        internal static void ClearRemoteActor(uint actor)
        {
            if (actor != 0 && _remoteInDock.Remove(actor))
                _nextCheck = 0f;
        }

        internal static void Tick()
        {
            if (!Ready || CoopBehaviour.Instance?.PlayingCoop != true || Time.unscaledTime < _nextCheck)
                return;
            _nextCheck = Time.unscaledTime + 0.25f;
            try
            {
                if (!TryDock(out GameObject dock, out Transform mask, out Transform left, out Transform right))
                    return;
                bool local = IsLocalInFortDock(dock);
                if (Net.Role == Role.Host)
                {
                    bool closed = local || _remoteInDock.Count > 0;
                    Apply(closed, mask, left, right);
                    // The state is reapplied on every check so local changes are overridden, but
                    // it is only sent when the closed state or the dock instance changes.
                    if (_lastDock == dock && _appliedClosed == closed)
                        return;
                    _lastDock = dock;
                    _appliedClosed = closed;
                    Net.SendMod(new BetterPortsDockMsg { Closed = closed }, ModFeatures.BetterPorts, DeliveryMethod.ReliableOrdered);
                }
                else if (Net.Role == Role.Client)
                {
                    // _clientSentInDock starts null, so the first check always reports; after
                    // that, the client only reports when its state changes and the host supports
                    // the feature.
                    if ((Net.HostModFeatures & ModFeatures.BetterPorts) != 0 && _clientSentInDock != local)
                    {
                        _clientSentInDock = local;
                        Net.SendMod(new BetterPortsDockMsg { Closed = local }, ModFeatures.BetterPorts, DeliveryMethod.ReliableOrdered);
                    }
                    // Before the host's first message, the client only closes the dock while it is
                    // inside and otherwise leaves the dock untouched.
                    if (local || _remoteClosed.HasValue)
                        Apply(local || _remoteClosed.GetValueOrDefault(), mask, left, right);
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        internal static void OnRemote(BetterPortsDockMsg state, NetPeer fromPeer)
        {
            if (!Ready || Net == null)
                return;
            if (Net.Role == Role.Client)
            {
                if ((Net.HostModFeatures & ModFeatures.BetterPorts) == 0)
                    return;
                _remoteClosed = state.Closed;
                _nextCheck = 0f;
            }
            else if (Net.Role == Role.Host && fromPeer != null && (Net.FeaturesOf(fromPeer) & ModFeatures.BetterPorts) != 0)
            {
                uint actor = Net.PlayerNetIdForPeer(fromPeer);
                if (actor == 0)
                    return;
                // Add and Remove return true only when the set actually changes, so repeated
                // reports do not force an early recheck.
                if (state.Closed ? _remoteInDock.Add(actor) : _remoteInDock.Remove(actor))
                    _nextCheck = 0f;
            }
        }

        /// <summary>
        /// Sends the host's current state straight to one peer that supports the feature. If no
        /// dock can be found, the last broadcast value is sent instead, or false if nothing has
        /// been broadcast yet.
        /// </summary>
        internal static void ResyncTo(NetPeer peer)
        {
            if (!Ready || Net?.Role != Role.Host || (Net.FeaturesOf(peer) & ModFeatures.BetterPorts) == 0)
                return;
            try
            {
                bool closed;
                if (TryDock(out GameObject dock, out _, out _, out _))
                    closed = IsLocalInFortDock(dock) || _remoteInDock.Count > 0;
                else
                    closed = _appliedClosed.GetValueOrDefault();
                peer.Send(new BetterPortsDockMsg { Closed = closed }, DeliveryMethod.ReliableOrdered);
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        private static bool IsLocalInFortDock(GameObject dock)
        {
            Shipyard yard = GameState.currentShipyard;
            if (yard == null || dock == null)
                return false;
            // A shipyard anywhere under the dock's parent counts as being in the dock.
            if (dock.transform.parent != null && yard.transform.IsChildOf(dock.transform.parent))
                return true;
            // Otherwise the shipyard must be within 1500 units of the dock; squared distances
            // avoid a square root.
            return (yard.transform.position - dock.transform.position).sqrMagnitude < 1500f * 1500f;
        }

        private static bool TryDock(out GameObject dock, out Transform mask, out Transform left,
            out Transform right)
        {
            dock = _dryDock.GetValue(null) as GameObject;
            mask = dock != null ? dock.transform.Find("water mask") : null;
            left = dock != null ? dock.transform.Find("drydock left") : null;
            right = dock != null ? dock.transform.Find("drydock right") : null;
            // All three child transforms must exist, or the caller skips the check entirely.
            return mask != null && left != null && right != null;
        }

        private static void Apply(bool closed, Transform mask, Transform left, Transform right)
        {
            if (mask.gameObject.activeSelf != closed)
                mask.gameObject.SetActive(closed);
            // When closed, both gates sit at identity rotation and the water mask is shown. When
            // open, the gates turn +135 and -135 degrees about z. Each value is written only when
            // it differs.
            Quaternion leftRotation = closed ? Quaternion.identity : Quaternion.Euler(0f, 0f, 135f);
            Quaternion rightRotation = closed ? Quaternion.identity : Quaternion.Euler(0f, 0f, -135f);
            if (left.localRotation != leftRotation)
                left.localRotation = leftRotation;
            if (right.localRotation != rightRotation)
                right.localRotation = rightRotation;
        }

        private static void Warn(Exception error)
        {
            Plugin.Logger.ReportError("[Better Ports] Dry dock sync failed", error, ref _faults);
        }
    }
}
