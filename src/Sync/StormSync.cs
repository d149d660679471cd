using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The host's storms on every guest: the host sends where each storm is and whether it rages,
    /// and a guest's storms follow. Better Storm's nine, at the end of the array, go through
    /// <see cref="BetterStormCompat"/>; the game's own are played here.
    /// </summary>
    internal sealed class StormSync
    {
        /// <summary>Storms drift slowly, so a few states a second are plenty.</summary>
        private const float SendInterval = 0.25f;
        /// <summary>A guest plays the storms this far behind the host, more than a send apart.</summary>
        private const float InterpolationMs = 400f;

        private readonly CoopNet _net;
        private readonly BetterStormCompat _betterStorm;
        /// <summary>Guest: the played poses of the game's storms, by index.</summary>
        private readonly List<NetTransform> _poses = new List<NetTransform>();
        private float _nextSend;
        /// <summary>Guest: the newest state taken, so older ones arriving late are dropped.</summary>
        private long _lastTick = long.MinValue;
        private WanderingStorm[] _storms;
        private int _vanillaCount;

        internal StormSync(CoopNet net, BetterStormCompat betterStorm)
        {
            _net = net;
            _betterStorm = betterStorm;
        }

        internal void Tick()
        {
            WanderingStorm[] storms = WeatherStorms.instance != null ? WeatherStorms.instance.storms : null;
            if (storms == null) return;
            if (_net.HostingWorld)
            {
                if (Time.unscaledTime < _nextSend) return;
                _nextSend = Time.unscaledTime + SendInterval;
                Send(storms);
            }
            else if (_net.GuestInWorld && storms == _storms)
            {
                // Between states the storms glide on toward the buffered host poses.
                long tick = _net.Clock.ServerTick;
                for (int i = 0; i < _vanillaCount; i++)
                    if (storms[i] != null) _poses[i].Apply(storms[i].transform, tick);
                _betterStorm.Tick();
            }
        }

        private void Send(WanderingStorm[] storms)
        {
            var msg = new StormStateMsg
            {
                Tick = _net.Clock.ServerTick,
                Pos = new Vector3[storms.Length],
                Active = new bool[storms.Length],
                BetterStormEnabled = _betterStorm.CaptureEnabled(storms),
            };
            for (int i = 0; i < storms.Length; i++)
            {
                if (storms[i] == null) continue;
                msg.Pos[i] = storms[i].transform.position;
                msg.Active[i] = storms[i].active;
            }
            _net.Broadcast(msg, DeliveryMethod.Sequenced);
        }

        internal void Receive(StormStateMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer) || !_net.GuestInWorld || msg.Tick <= _lastTick) return;
            WanderingStorm[] storms = WeatherStorms.instance != null ? WeatherStorms.instance.storms : null;
            if (storms == null) return;
            _lastTick = msg.Tick;
            if (storms != _storms)
            {
                // Another world or another array: the poses of the old storms mean nothing here.
                _storms = storms;
                _poses.Clear();
            }
            // Better Storm takes its nine and says how many of the game's storms lead the message.
            _vanillaCount = _betterStorm.Apply(storms, msg, InterpolationMs);
            while (_poses.Count < _vanillaCount) _poses.Add(new NetTransform { InterpDelayMs = InterpolationMs });
            for (int i = 0; i < _vanillaCount; i++)
            {
                WanderingStorm storm = storms[i];
                if (storm == null) continue;
                storm.active = msg.Active[i];
                // Only the position comes from the host; the storm keeps its own rotation.
                _poses[i].Push(msg.Tick, msg.Pos[i], storm.transform.rotation, default(Vector3));
                _poses[i].Apply(storm.transform, _net.Clock.ServerTick);
            }
        }

        internal void Clear()
        {
            _lastTick = long.MinValue;
            _storms = null;
            _vanillaCount = 0;
            _poses.Clear();
        }
    }
}
