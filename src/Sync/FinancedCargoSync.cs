using System;
using System.Collections.Generic;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// A creditor's financed ship cargo must be blocked from being moved or used by the guest
    /// as it is on the host. The host scans EO's debts and sends the id set; patches ask
    /// <see cref="Blocks"/>.
    /// </summary>
    public sealed class FinancedCargoSync
    {
        public static FinancedCargoSync Instance { get; private set; }

        private readonly CoopNet _net;
        private readonly HashSet<int> _ids = new HashSet<int>();
        private readonly HashSet<int> _scanned = new HashSet<int>();
        private bool _received;
        private bool _enabled;
        private float _scanAt;

        public FinancedCargoSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        /// <summary>Installs the hook on the pointer's pick-up, which asks <see cref="Blocks"/>.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(GoPointer), nameof(GoPointer.PickUpItem), new[] { typeof(PickupableItem) }, target => harmony.Patch(target,
                new HarmonyMethod(typeof(FinancedCargoSync), nameof(BeforePickUp))));
            PatchHealth.Report("Financed cargo", hooks);
        }

        /// <summary>A guest does not take financed cargo in hand.</summary>
        private static bool BeforePickUp(PickupableItem item) =>
            PatchGuard.Prefix(() => !(item is ShipItem ship) || Instance == null || !Instance.Blocks(ship), Report);

        private static void Report(Exception error) => Plugin.Logger.LogWarning("[Financed cargo] " + error.Message);

        /// <summary>True if this item's saveable instance id is in EO's financed set.</summary>
        internal bool Blocks(ShipItem item)
        {
            // Only a connected guest whose host also reports the EconomyOverhaul feature blocks
            // anything. Host and standalone play never block.
            if (_net.Role != Role.Client || _net.State != LinkState.Connected
                || !EconomyOverhaulCompat.Present
                || (_net.HostModFeatures & ModFeatures.EconomyOverhaul) == 0) return false;
            if (item == null) return false;
            // Until the host's first set arrives, the guest's own EO state decides.
            if (!_received) return EconomyOverhaulCompat.LocalFinanced(item);
            // A disabled or empty host set blocks nothing. Items without a SaveablePrefab are
            // never blocked.
            if (!_enabled || _ids.Count == 0) return false;
            SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
            return sp != null && _ids.Contains(sp.instanceId);
        }

        /// <summary>
        /// Host: re-read EO's debts (runs on the net tick) and send the set when it changed.
        /// </summary>
        public void Tick(bool force = false)
        {
            if (_net.Role != Role.Host || _net.State != LinkState.Connected
                || !EconomyOverhaulCompat.Present || !GameState.playing
                || GameState.currentlyLoading) return;
            // Scans at most once every 0.25 s of unscaled time unless forced, so scanning
            // continues while game time is paused.
            if (!force && Time.unscaledTime < _scanAt) return;
            _scanAt = Time.unscaledTime + 0.25f;
            uint[] peers = _net.ReadyClientIds(ModFeatures.EconomyOverhaul);
            // With no ready guests nothing is scanned, and _ids keeps the set last sent.
            if (peers.Length == 0) return;

            // Snapshot failed: leave the last-known set in force and check again next tick.
            if (!EconomyOverhaulCompat.ReadFinanced(_scanned)) return;

            // Sends only when the scan differs from the last set sent. The first scan always goes
            // out, even when it is empty.
            if (!RememberScan()) return;
            FinancedCargoMsg msg = Snapshot();
            foreach (uint id in peers) _net.SendToPlayer(id, msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: send the current state to one freshly admitted guest.</summary>
        public void SendBaseline(LiteNetLib.NetPeer peer)
        {
            if (_net.Role != Role.Host || !EconomyOverhaulCompat.Present
                || (_net.FeaturesOf(peer) & ModFeatures.EconomyOverhaul) == 0
                || !EconomyOverhaulCompat.ReadFinanced(_scanned)) return;
            FinancedCargoMsg msg = Snapshot();
            // The new guest always gets the full set, whether or not it changed.
            peer.Send(msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
            if (!RememberScan()) return;
            // The set changed: the other guests get it too.
            uint skip = _net.PlayerNetIdForPeer(peer);
            foreach (uint id in _net.ReadyClientIds(ModFeatures.EconomyOverhaul))
                if (id != skip) _net.SendToPlayer(id, msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        private bool RememberScan()
        {
            // On the host, _received only records that a first set has been taken as the baseline.
            if (_received && _ids.SetEquals(_scanned)) return false;
            _received = true;
            _ids.Clear();
            _ids.UnionWith(_scanned);
            return true;
        }

        private FinancedCargoMsg Snapshot()
        {
            int[] ids = new int[_scanned.Count];
            _scanned.CopyTo(ids);
            // Host messages always carry Enabled true.
            return new FinancedCargoMsg { Enabled = true, InstanceIds = ids };
        }

        public void Receive(FinancedCargoMsg msg)
        {
            if (_net.Role != Role.Client || !EconomyOverhaulCompat.Present
                || (_net.HostModFeatures & ModFeatures.EconomyOverhaul) == 0) return;
            _received = true;
            _enabled = msg.Enabled;
            _ids.Clear();
            _ids.UnionWith(msg.InstanceIds);
            // Clear local loans that are no longer in the host's financed set.
            EconomyOverhaulCompat.ClearSettledLoans(_ids);
        }

        public void Clear()
        {
            _ids.Clear();
            _scanned.Clear();
            _received = _enabled = false;
            // Zero makes the next Tick scan at once.
            _scanAt = 0f;
        }
    }
}
