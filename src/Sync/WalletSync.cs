using System;
using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The money: the host's purse and its shared-wallet setting reach the guests. The host sends a
    /// guest the state once it is ready, and every ready guest the state again whenever the setting
    /// or the host's purse changes. While the wallet is shared a guest shows the host's purse as its
    /// own, with its own purse held aside; a personal wallet is left alone. What a guest spends or
    /// earns from the shared purse goes to the host as a WalletDelta, applied once by its sequence
    /// number; the host's state back to that guest acknowledges it (AckSeq), and until then the guest
    /// shows the host's purse with its own changes still on their way. A change that another message
    /// carries to the host (a cargo trade, a mission's reward) is left to it (Carried).
    /// </summary>
    internal sealed class WalletSync
    {
        private static WalletSync _instance;

        private readonly CoopNet _net;
        /// <summary>Host: the ready guests that were sent the state.</summary>
        private readonly HashSet<uint> _sentTo = new HashSet<uint>();
        private readonly List<uint> _readyScratch = new List<uint>();
        /// <summary>Host: the setting and purse last sent; null before the first.</summary>
        private int[] _sentPurse;
        private bool _sentShared;
        /// <summary>Host: the last sequence number applied from each ready guest.</summary>
        private readonly Dictionary<uint, uint> _applied = new Dictionary<uint, uint>();
        /// <summary>Guest: its own purse, kept while the host's is shown in its place.</summary>
        private int[] _personal;
        private bool _showingHost;
        /// <summary>
        /// Guest: the shown purse as the host's state and this guest's changes make it; what the
        /// purse holds beyond it is spent or earned here since, and goes to the host.
        /// </summary>
        private int[] _expected;
        /// <summary>Guest: the changes sent that no state acknowledged yet, oldest first.</summary>
        private readonly List<WalletDeltaMsg> _unacked = new List<WalletDeltaMsg>();
        /// <summary>Guest: the last sequence number sent; never reused while the game runs.</summary>
        private uint _seq;

        public WalletSync(CoopNet net)
        {
            _net = net;
            _instance = this;
            net.OnRosterChanged += OnRosterChanged;
        }

        /// <summary>Guest: the host's shared-wallet setting as last received; false until it is.</summary>
        public bool HostShared { get; private set; }

        /// <summary>
        /// A guest's own purse, held aside while it shows the host's; null when the purse in
        /// PlayerGold.currency is its own.
        /// </summary>
        public static int[] WalletForProfile => _instance != null && _instance._showingHost ? _instance._personal : null;

        /// <summary>Host (or before a session): sets whether guests spend from the host's purse, and tells them.</summary>
        public void SharedWallet(bool on)
        {
            // A guest sees the host's setting and cannot change it.
            if (_net.Role == Role.Client) return;
            Plugin.Cfg.SharedWallet.Value = on;
            if (_net.Role == Role.Host) SendToReady();
        }

        /// <summary>Per frame, after the poll: the host sends a changed purse or setting; a guest that left gets its purse back.</summary>
        public void Tick()
        {
            if (_net.Role == Role.Host)
            {
                if (_sentPurse == null || _sentShared != Plugin.Cfg.SharedWallet.Value || !Same(_sentPurse, PlayerGold.currency))
                    SendToReady();
                return;
            }
            _sentPurse = null;
            if (_net.Role != Role.Client)
            {
                HostShared = false;
                RestorePersonal();
            }
            else if (_showingHost)
            {
                SendSpending();
            }
        }

        /// <summary>
        /// Guest: a change of the shown shared purse that another message carries to the host, so it
        /// is not sent as this guest's spending too; <paramref name="sign"/> -1 takes it back.
        /// </summary>
        internal static void Carried(int[] change, int sign)
        {
            int[] expected = _instance != null && _instance._showingHost ? _instance._expected : null;
            if (expected == null || change == null) return;
            for (int i = 0; i < expected.Length && i < change.Length; i++) expected[i] += sign * change[i];
        }

        /// <summary>
        /// Host: a guest's spending and earning from the shared purse, applied once by its sequence
        /// number. The guest gets the purse with the change acknowledged, the other guests the purse.
        /// </summary>
        public void ReceiveDelta(WalletDeltaMsg msg, NetPeer peer)
        {
            uint guest = _net.PlayerNetIdForPeer(peer);
            if (_net.Role != Role.Host || guest == 0) return;
            _applied.TryGetValue(guest, out uint last);
            if (msg.Seq > last)
            {
                _applied[guest] = msg.Seq;
                int[] purse = PlayerGold.currency;
                for (int i = 0; i < purse.Length && i < msg.Delta.Length; i++) purse[i] += msg.Delta[i];
            }
            _sentShared = Plugin.Cfg.SharedWallet.Value;
            _sentPurse = (int[])(PlayerGold.currency ?? Array.Empty<int>()).Clone();
            WalletStateMsg acked = State();
            acked.AckSeq = msg.Seq;
            _net.SendToPlayer(guest, acked, DeliveryMethod.ReliableOrdered);
            _net.RelayExcept(State(), peer, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Guest: the host's setting and purse.</summary>
        public void Receive(WalletStateMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Client) return;
            HostShared = msg.Shared;
            if (!msg.Shared)
            {
                RestorePersonal();
                return;
            }
            if (!_showingHost)
            {
                _personal = PlayerGold.currency;
                _showingHost = true;
            }
            // What was spent here before the state came is still this guest's to send.
            else SendSpending();
            _unacked.RemoveAll(sent => sent.Seq <= msg.AckSeq);
            // The array keeps the game's length even if the host's game knows fewer currencies.
            int[] shown = new int[Math.Max(msg.Currency.Length, _personal?.Length ?? 0)];
            Array.Copy(msg.Currency, shown, msg.Currency.Length);
            // The changes still on their way are not in the host's purse yet.
            foreach (WalletDeltaMsg sent in _unacked)
                for (int i = 0; i < shown.Length && i < sent.Delta.Length; i++) shown[i] += sent.Delta[i];
            PlayerGold.currency = shown;
            _expected = (int[])shown.Clone();
        }

        /// <summary>Guest: what the shown shared purse gained or lost here since it was last looked at goes to the host.</summary>
        private void SendSpending()
        {
            int[] purse = PlayerGold.currency ?? Array.Empty<int>();
            if (_expected == null || Same(_expected, purse)) return;
            var delta = new int[Math.Max(purse.Length, _expected.Length)];
            for (int i = 0; i < delta.Length; i++)
                delta[i] = (i < purse.Length ? purse[i] : 0) - (i < _expected.Length ? _expected[i] : 0);
            _expected = (int[])purse.Clone();
            var msg = new WalletDeltaMsg { Seq = ++_seq, Delta = delta };
            _unacked.Add(msg);
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: a guest that became ready gets the state; ones that left are forgotten.</summary>
        private void OnRosterChanged()
        {
            if (_net.Role != Role.Host)
            {
                _sentTo.Clear();
                _applied.Clear();
                return;
            }
            _readyScratch.Clear();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (!member.IsHost && member.State == MemberJoinState.Ready) _readyScratch.Add(member.NetId);
            _sentTo.IntersectWith(_readyScratch);
            foreach (uint netId in new List<uint>(_applied.Keys))
                if (!_readyScratch.Contains(netId)) _applied.Remove(netId);
            foreach (uint netId in _readyScratch)
                if (_sentTo.Add(netId)) _net.SendToPlayer(netId, State(), DeliveryMethod.ReliableOrdered);
        }

        private void SendToReady()
        {
            _sentShared = Plugin.Cfg.SharedWallet.Value;
            _sentPurse = (int[])(PlayerGold.currency ?? Array.Empty<int>()).Clone();
            _net.Broadcast(State(), DeliveryMethod.ReliableOrdered);
        }

        private WalletStateMsg State() => new WalletStateMsg
        {
            Shared = Plugin.Cfg.SharedWallet.Value,
            Currency = (int[])(PlayerGold.currency ?? Array.Empty<int>()).Clone(),
        };

        private void RestorePersonal()
        {
            if (!_showingHost) return;
            PlayerGold.currency = _personal;
            _personal = null;
            _showingHost = false;
            _expected = null;
            _unacked.Clear();
        }

        private static bool Same(int[] sent, int[] purse)
        {
            purse = purse ?? Array.Empty<int>();
            if (sent.Length != purse.Length) return false;
            for (int i = 0; i < sent.Length; i++)
                if (sent[i] != purse[i]) return false;
            return true;
        }
    }
}
