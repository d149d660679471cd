using System;
using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The sails' damage. The host owns it: a guest that becomes ready gets every sail's damage,
    /// and every ready guest a sail's again whenever it changes. A guest shows the host's damage
    /// with its own work on top until the host has taken it (SailRepairQueue): a mend shows at once
    /// and goes to the host, again every 30 s until the host acks it; other changes made here go
    /// as deltas. Sails are named by their path in the scene, which both sides share.
    /// </summary>
    internal sealed class SailDamageSync
    {
        /// <summary>How often the sails are compared and the guest's work sent, in seconds.</summary>
        private const float ScanInterval = 0.2f;

        internal static SailDamageSync Instance { get; private set; }

        private static CoopLog.Repeat _faults;

        private readonly CoopNet _net;
        /// <summary>The world's sails by key, rebuilt each scan.</summary>
        private readonly Dictionary<string, Sail> _sails = new Dictionary<string, Sail>(StringComparer.Ordinal);
        /// <summary>Host: each sail's damage as last sent.</summary>
        private readonly Dictionary<string, float[]> _sent = new Dictionary<string, float[]>(StringComparer.Ordinal);
        /// <summary>Host: the ready guests that have had every sail's damage.</summary>
        private readonly HashSet<uint> _greeted = new HashSet<uint>();
        private readonly List<uint> _ready = new List<uint>();
        /// <summary>Guest: the work on each sail the host has not taken yet, from the host's first word on it.</summary>
        private readonly Dictionary<string, SailRepairQueue> _queues = new Dictionary<string, SailRepairQueue>(StringComparer.Ordinal);
        private readonly List<SailDamageEntry> _entries = new List<SailDamageEntry>();
        private float _nextScan;

        internal SailDamageSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        private bool HostSession => _net.HostingWorld;

        private bool GuestSession => _net.GuestInWorld;

        /// <summary>Installs the hook that takes a guest's mend of a sail.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(Sail), nameof(Sail.Mend), Type.EmptyTypes,
                target => harmony.Patch(target, postfix: new HarmonyMethod(typeof(SailDamageSync), nameof(AfterMend))));
            PatchHealth.Report("Sail damage", hooks);
        }

        private static void AfterMend(Sail __instance) => PatchGuard.Run(() => Instance?.LocalMend(__instance), Report);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[SailDamage] The sails' damage was not carried", error, ref _faults);

        /// <summary>Guest: the player mended a sail; the mend stays shown and goes to the host until it acks.</summary>
        private void LocalMend(Sail sail)
        {
            if (!GuestSession || InteractionContext.Suppressed || sail == null) return;
            // A mend before the host's damage came is kept all the same: the host's, when it comes,
            // shows under it.
            QueueOf(KeyOf(sail), sail).Mend(Copy(sail.damage));
        }

        /// <summary>Per frame: the host sends what changed, a guest its work and the damage it shows.</summary>
        internal void Tick()
        {
            bool host = HostSession, guest = GuestSession;
            if (!host)
            {
                _sent.Clear();
                _greeted.Clear();
            }
            if (!guest) _queues.Clear();
            if ((!host && !guest) || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanInterval;
            Scan();
            if (host) HostTick();
            else GuestTick();
        }

        private void HostTick()
        {
            // A guest that became ready gets every sail, and starts afresh from it.
            _ready.Clear();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (!member.IsHost && member.State == MemberJoinState.Ready) _ready.Add(member.NetId);
            _greeted.IntersectWith(_ready);
            foreach (uint guest in _ready)
            {
                if (!_greeted.Add(guest)) continue;
                _entries.Clear();
                foreach (KeyValuePair<string, Sail> pair in _sails) _entries.Add(Entry(pair.Key, pair.Value.damage));
                _net.SendToPlayer(guest, new SailDamageMsg { ReplaceAll = true, Entries = _entries.ToArray() }, DeliveryMethod.ReliableOrdered);
            }
            _entries.Clear();
            foreach (KeyValuePair<string, Sail> pair in _sails)
            {
                if (_sent.TryGetValue(pair.Key, out float[] sent) && Same(sent, pair.Value.damage)) continue;
                _sent[pair.Key] = Copy(pair.Value.damage);
                _entries.Add(Entry(pair.Key, pair.Value.damage));
            }
            if (_entries.Count > 0)
                _net.Broadcast(new SailDamageMsg { Entries = _entries.ToArray() }, DeliveryMethod.ReliableOrdered);
        }

        private void GuestTick()
        {
            _entries.Clear();
            float now = Time.unscaledTime;
            foreach (KeyValuePair<string, Sail> pair in _sails)
            {
                if (!_queues.TryGetValue(pair.Key, out SailRepairQueue queue)) continue;
                Sail sail = pair.Value;
                // What changed here since the damage was last shown is this player's own work.
                queue.Observe(Copy(sail.damage));
                if (queue.TrySend(Any(queue.Queued), now, out float[] values, out bool mend))
                {
                    SailDamageEntry entry = Entry(pair.Key, values);
                    entry.Mend = mend;
                    _entries.Add(entry);
                }
                float[] shown = queue.Preview();
                Array.Copy(shown, sail.damage, Math.Min(shown.Length, sail.damage.Length));
                queue.MarkDisplayed(shown);
            }
            if (_entries.Count > 0)
                _net.Broadcast(new SailDamageMsg { Entries = _entries.ToArray() }, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: a guest's work on sails, taken and acked. Guest: the host's damage, or its ack.</summary>
        internal void Receive(SailDamageMsg msg, NetPeer peer)
        {
            if (HostSession) HostReceive(msg, peer);
            else if (GuestSession && _net.IsHostPeer(peer)) GuestReceive(msg);
        }

        private void HostReceive(SailDamageMsg msg, NetPeer peer)
        {
            uint actor = _net.PlayerNetIdForPeer(peer);
            if (actor == 0) return;
            _entries.Clear();
            foreach (SailDamageEntry entry in msg.Entries)
            {
                if (!_sails.TryGetValue(entry.Key, out Sail sail) || sail == null)
                {
                    Scan();
                    if (!_sails.TryGetValue(entry.Key, out sail)) continue;
                }
                using (InteractionContext.Begin(InteractionSource.RemoteApply))
                {
                    if (entry.Mend) sail.Mend();
                    else
                        for (int i = 0; i < sail.damage.Length && i < SailDamageEntry.ValueCount; i++)
                            sail.damage[i] = Mathf.Clamp01(sail.damage[i] + entry.Values[i]);
                }
                _entries.Add(Entry(entry.Key, sail.damage));
            }
            // The ack answers that packet with the damage it left; the others hear of it with the next scan.
            _net.SendToPlayer(actor, new SailDamageMsg { RepairAck = true, Entries = _entries.ToArray() }, DeliveryMethod.ReliableOrdered);
        }

        private void GuestReceive(SailDamageMsg msg)
        {
            // The host's whole set: work on a sail the host does not have goes nowhere.
            if (msg.ReplaceAll)
                foreach (string key in new List<string>(_queues.Keys))
                    if (Array.FindIndex(msg.Entries, e => e.Key == key) < 0) _queues.Remove(key);
            foreach (SailDamageEntry entry in msg.Entries)
            {
                if (!_queues.TryGetValue(entry.Key, out SailRepairQueue queue))
                {
                    if (!_sails.TryGetValue(entry.Key, out Sail sail) || sail == null)
                    {
                        Scan();
                        if (!_sails.TryGetValue(entry.Key, out sail)) continue;
                    }
                    queue = QueueOf(entry.Key, sail);
                }
                queue.UpdateAuthority(Copy(entry.Values), msg.RepairAck);
            }
        }

        private SailRepairQueue QueueOf(string key, Sail sail)
        {
            if (_queues.TryGetValue(key, out SailRepairQueue queue)) return queue;
            // What the sail shows now is not this player's work; from here on, changes are.
            queue = new SailRepairQueue(new float[SailDamageEntry.ValueCount]);
            queue.MarkDisplayed(Copy(sail.damage));
            _queues.Add(key, queue);
            return queue;
        }

        internal void Clear()
        {
            _sails.Clear();
            _sent.Clear();
            _greeted.Clear();
            _queues.Clear();
            _nextScan = 0f;
        }

        private void Scan()
        {
            _sails.Clear();
            foreach (Sail sail in UnityEngine.Object.FindObjectsOfType<Sail>())
                if (sail != null && sail.damage != null) _sails[KeyOf(sail)] = sail;
        }

        private static string KeyOf(Sail sail) => BoatLocator.PathOf(sail.transform);

        private static SailDamageEntry Entry(string key, float[] values) => new SailDamageEntry { Key = key, Values = Copy(values) };

        /// <summary>The six values the wire carries, from an array of any length.</summary>
        private static float[] Copy(float[] values)
        {
            var copy = new float[SailDamageEntry.ValueCount];
            Array.Copy(values, copy, Math.Min(values.Length, copy.Length));
            return copy;
        }

        private static bool Same(float[] sent, float[] now)
        {
            for (int i = 0; i < sent.Length; i++)
                if (sent[i] != (i < now.Length ? now[i] : 0f)) return false;
            return true;
        }

        private static bool Any(float[] values)
        {
            foreach (float value in values)
                if (value != 0f) return true;
            return false;
        }
    }
}
