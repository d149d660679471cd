using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// What a guest does to a boat's hull in its own world (a crew's bailing stroke, say) is done
    /// in the host's world too: the guest sends the action as a DamageRequestMsg, and the host,
    /// whose hull is the shared one, applies it.
    /// </summary>
    internal sealed class BoatDamageSync
    {
        internal static BoatDamageSync Instance { get; private set; }

        private readonly CoopNet _net;

        internal BoatDamageSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        /// <summary>
        /// Guest: the local player's action on the hull of <paramref name="damage"/>, already done
        /// here, goes to the host. A hull on no boat the host knows, or a host itself, sends nothing.
        /// </summary>
        internal void NotifyLocalDamageAction(DamageAction action, float amount, BoatDamage damage)
        {
            if (!_net.GuestInWorld || damage == null) return;
            ushort index = IndexOf(damage);
            if (index == BoatLocator.None) return;
            _net.Broadcast(new DamageRequestMsg { BoatIndex = index, Action = action, Amount = amount }, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: a guest's action on a hull is done to the same hull here.</summary>
        internal void Receive(DamageRequestMsg msg, NetPeer peer)
        {
            // Only the host applies, and only what a player of the session sent.
            if (!_net.HostingWorld || _net.PlayerNetIdForPeer(peer) == 0) return;
            Transform boat = BoatLocator.FindByIndex(msg.BoatIndex);
            BoatDamage damage = boat != null ? boat.GetComponentInParent<BoatDamage>() : null;
            if (damage == null || damage.sunk) return;
            switch (msg.Action)
            {
                case DamageAction.BailWater:
                    // A stroke scoops no more than the hull holds, and the water never goes below dry.
                    damage.waterLevel = Mathf.Max(0f, damage.waterLevel - Mathf.Clamp01(msg.Amount));
                    break;
            }
        }

        /// <summary>
        /// The index of the boat whose hull <paramref name="damage"/> is: the game keeps the hull's
        /// damage on the boat or on a parent of it.
        /// </summary>
        private static ushort IndexOf(BoatDamage damage)
        {
            List<Transform> boats = BoatLocator.FindBoats();
            for (int i = 0; i < boats.Count; i++)
                if (boats[i].GetComponentInParent<BoatDamage>() == damage) return (ushort)i;
            return BoatLocator.None;
        }
    }
}
