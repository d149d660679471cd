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
    /// own, with its own purse held aside; a personal wallet is left alone. A guest's spending from
    /// the shared purse (WalletDelta and MoneyTransfer requests) is not carried yet.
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
        /// <summary>Guest: its own purse, kept while the host's is shown in its place.</summary>
        private int[] _personal;
        private bool _showingHost;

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
            // The array keeps the game's length even if the host's game knows fewer currencies.
            int[] shown = new int[Math.Max(msg.Currency.Length, _personal?.Length ?? 0)];
            Array.Copy(msg.Currency, shown, msg.Currency.Length);
            PlayerGold.currency = shown;
        }

        /// <summary>Host: a guest that became ready gets the state; ones that left are forgotten.</summary>
        private void OnRosterChanged()
        {
            if (_net.Role != Role.Host)
            {
                _sentTo.Clear();
                return;
            }
            _readyScratch.Clear();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (!member.IsHost && member.State == MemberJoinState.Ready) _readyScratch.Add(member.NetId);
            _sentTo.IntersectWith(_readyScratch);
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
