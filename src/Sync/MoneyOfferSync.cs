using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Money from hand to hand, on the "Offer / take money" key, while each player keeps a purse of
    /// their own: the key offers a sum to the nearest member, who takes it with the same key; the
    /// giver's game pays it if the purse still holds it, else it goes back. Everything passes the
    /// host, which hands each message on to the member it is for.
    /// </summary>
    internal sealed class MoneyOfferSync
    {
        /// <summary>What one press offers, in the first currency.</summary>
        private const int OfferAmount = 10;
        /// <summary>How near (metres) the other player must stand to be offered money.</summary>
        private const float Reach = 3f;
        /// <summary>How long an offer waits to be taken, in seconds.</summary>
        private const float OfferSeconds = 15f;

        private readonly CoopNet _net;
        private readonly PlayerSync _players;
        private readonly WalletSync _wallet;
        /// <summary>The offer made to this player and until when it stands; null when there is none.</summary>
        private MoneyOfferMsg _offer;
        private float _offerUntil;

        internal MoneyOfferSync(CoopNet net, PlayerSync players, WalletSync wallet)
        {
            _net = net;
            _players = players;
            _wallet = wallet;
        }

        /// <summary>The purse is the host's, for everyone: money has nowhere to go between players.</summary>
        private bool PurseShared => _net.Role == Role.Host ? Plugin.Cfg.SharedWallet.Value : _wallet.HostShared;

        /// <summary>The key takes a standing offer, else offers money to the nearest member.</summary>
        internal void Tick(bool playingCoop, bool keysFree)
        {
            if (!playingCoop)
            {
                _offer = null;
                return;
            }
            if (_offer != null && Time.unscaledTime > _offerUntil) _offer = null;
            KeyCode key = Plugin.Cfg.GiveKey.Value;
            if (!keysFree || key == KeyCode.None || !Input.GetKeyDown(key)) return;
            if (PurseShared)
            {
                CoopBehaviour.Notice("The purse is shared: there is no money to hand over");
                return;
            }
            if (_offer != null) Take();
            else Offer();
        }

        private void Offer()
        {
            uint to = _players.NearestMember(Reach);
            if (to == 0)
            {
                CoopBehaviour.Notice("Stand next to a crewmate to offer money");
                return;
            }
            if (PlayerGold.currency[0] < OfferAmount)
            {
                CoopBehaviour.Notice("Not enough money to offer " + OfferAmount);
                return;
            }
            Route(new MoneyOfferMsg { FromNetId = _net.MyNetId, ToNetId = to, Kind = MoneyOfferKind.Trade, Currency = 0, Amount = OfferAmount });
            CoopBehaviour.Notice("Offered " + OfferAmount + " to " + _players.NameOf(to));
        }

        /// <summary>Asks the giver's game for the offered money.</summary>
        private void Take()
        {
            MoneyOfferMsg offer = _offer;
            _offer = null;
            Route(new MoneyTransferMsg { FromNetId = offer.FromNetId, ToNetId = _net.MyNetId, Currency = offer.Currency, Amount = offer.Amount });
        }

        /// <summary>An offer to this player: it stands for a while, for the key to take it.</summary>
        internal void ReceiveOffer(MoneyOfferMsg msg, NetPeer peer)
        {
            if (!Accept(msg.FromNetId, msg.ToNetId, msg, peer)) return;
            if (msg.Amount <= 0 || msg.Currency >= PlayerGold.currency.Length) return;
            _offer = msg;
            _offerUntil = Time.unscaledTime + OfferSeconds;
            CoopBehaviour.Notice(_players.NameOf(msg.FromNetId) + " offers " + msg.Amount + ": press "
                + Plugin.Cfg.GiveKey.Value + " to take it");
        }

        /// <summary>
        /// A transfer: to the giver, the taker's ask, which it pays if its purse holds the sum (else
        /// it goes back); to the taker, the money, or word that it went back.
        /// </summary>
        internal void ReceiveTransfer(MoneyTransferMsg msg, NetPeer peer)
        {
            // The taker asks the giver; the giver answers the taker.
            bool ask = !msg.Returned && (_net.Role == Role.Host ? SenderOf(peer) == msg.ToNetId : msg.FromNetId == _net.MyNetId);
            uint from = ask ? msg.ToNetId : msg.FromNetId, to = ask ? msg.FromNetId : msg.ToNetId;
            if (!Accept(from, to, msg, peer)) return;
            if (msg.Amount <= 0 || msg.Currency >= PlayerGold.currency.Length) return;
            if (ask)
            {
                msg.Returned = PurseShared || PlayerGold.currency[msg.Currency] < msg.Amount;
                if (!msg.Returned) PlayerGold.currency[msg.Currency] -= msg.Amount;
                Route(msg);
                if (!msg.Returned) CoopBehaviour.Notice("Gave " + msg.Amount + " to " + _players.NameOf(msg.ToNetId));
            }
            else if (msg.Returned)
            {
                CoopBehaviour.Notice(_players.NameOf(msg.FromNetId) + " no longer has " + msg.Amount + " to give");
            }
            else
            {
                PlayerGold.currency[msg.Currency] += msg.Amount;
                CoopBehaviour.Notice("Took " + msg.Amount + " from " + _players.NameOf(msg.FromNetId));
            }
        }

        /// <summary>
        /// A message from <paramref name="from"/> for <paramref name="to"/>: the host hands on what
        /// is for a guest; true when it is for this player. A message whose sender is not who it says
        /// is dropped.
        /// </summary>
        private bool Accept(uint from, uint to, INetMessage msg, NetPeer peer)
        {
            if (_net.Role == Role.Host)
            {
                if (SenderOf(peer) != from || !_net.IsMemberReady(from)) return false;
                if (to != _net.MyNetId)
                {
                    _net.SendToPlayer(to, msg, DeliveryMethod.ReliableOrdered);
                    return false;
                }
            }
            else if (!_net.IsHostPeer(peer)) return false;
            return to == _net.MyNetId;
        }

        /// <summary>The member a connection belongs to: a guest hears only the host, which passes messages on.</summary>
        private uint SenderOf(NetPeer peer) => _net.Role == Role.Host ? _net.PlayerNetIdForPeer(peer) : 0;

        /// <summary>Sends a message toward its addressee: straight to a guest from the host, else through the host.</summary>
        private void Route(INetMessage msg)
        {
            uint to = msg is MoneyOfferMsg offer ? offer.ToNetId
                : msg is MoneyTransferMsg transfer ? (transfer.Returned || transfer.ToNetId != _net.MyNetId ? transfer.ToNetId : transfer.FromNetId) : 0;
            if (_net.Role == Role.Host) _net.SendToPlayer(to, msg, DeliveryMethod.ReliableOrdered);
            else _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }
    }
}
