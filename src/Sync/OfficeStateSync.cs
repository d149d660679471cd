/*
 * On the host, Tick polls the serialized Economy Overhaul office state about once a second,
 * compares it byte for byte with the last snapshot sent, and sends it reliably and in order to the
 * clients listed for the EconomyOverhaul feature. SendBaseline gives one peer the current state
 * and also forwards it to the others if it differs from that snapshot. Tick and SendBaseline share
 * the _sent snapshot, and Clear resets it. On a client, Receive writes the received bytes back
 * through EconomyOverhaulCompat.
 */
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Keeps Economy Overhaul's office jobs, orders, rotations, research, briefcases
    // and CEO balance shared across every run. The host compares the serialized
    // office state once a second and ships changes to EO-capable clients.
    public sealed class OfficeStateSync
    {
        private const float CheckSeconds = 1f;

        public static OfficeStateSync Instance { get; private set; }

        private readonly CoopNet _net;
        private byte[] _sent;       // last office state sent to clients
        private float _checkAt;

        public OfficeStateSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        public void Tick()
        {
            if (_net.Role != Role.Host || _net.State != LinkState.Connected ||
                !EconomyOverhaulCompat.Present || !GameState.playing || GameState.currentlyLoading)
                return;
            // _checkAt uses unscaled time, so game pause or time scaling doesn't stall the check;
            // after Clear it is 0, so the first tick checks at once.
            if (Time.unscaledTime < _checkAt) return;
            _checkAt = Time.unscaledTime + CheckSeconds;

            uint[] targets = _net.ReadyClientIds(ModFeatures.EconomyOverhaul);
            if (targets.Length == 0) return; // nobody needs it — don't even serialize

            byte[] data = Read();
            // Read returns null when there is no state or it is too large; _sent is left alone in
            // that case, so the last snapshot sent stays the comparison base.
            if (data == null || Same(data, _sent)) return;
            _sent = data;
            OfficeStateMsg msg = new OfficeStateMsg { Data = data };
            // One message instance is reused for every target.
            foreach (uint t in targets)
                _net.SendToPlayer(t, msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        // Sends the current office state to a client as it becomes ready.
        public void SendBaseline(LiteNetLib.NetPeer peer)
        {
            if (_net.Role != Role.Host || peer == null || !EconomyOverhaulCompat.Present)
                return;
            if ((_net.FeaturesOf(peer) & ModFeatures.EconomyOverhaul) == 0) return;
            byte[] data = Read();
            if (data == null)
                return;
            peer.Send(new OfficeStateMsg { Data = data }, LiteNetLib.DeliveryMethod.ReliableOrdered);
            // Recording the snapshot here stops the next Tick from resending the same bytes. Other
            // clients get the changed state now, and the sender check keeps the new peer from
            // getting it twice.
            if (!Same(data, _sent))
            {
                _sent = data;
                uint sender = _net.PlayerNetIdForPeer(peer);
                OfficeStateMsg forwarded = new OfficeStateMsg { Data = data };
                foreach (uint t in _net.ReadyClientIds(ModFeatures.EconomyOverhaul))
                    if (t != sender)
                        _net.SendToPlayer(t, forwarded, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
        }

        public void Receive(OfficeStateMsg msg)
        {
            if (_net.Role != Role.Client || msg == null || !EconomyOverhaulCompat.Present ||
                (_net.HostModFeatures & ModFeatures.EconomyOverhaul) == 0) return;
            EconomyOverhaulCompat.WriteOffice(msg.Data);
        }

        // Disconnect: forget what was sent so the next session starts clean.
        public void Clear()
        {
            _sent = null;
            _checkAt = 0f;
        }

        private static byte[] Read()
        {
            byte[] data = EconomyOverhaulCompat.ReadOffice();
            // States over 65536 bytes are logged and turned into null, so callers send nothing
            // rather than an oversized message.
            if (data != null && data.Length > 65536)
            {
                Plugin.Logger.LogWarning("[OfficeStateSync] office state too large to send: " +
                    data.Length + " bytes");
                return null;
            }
            return data;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Null on either side counts as different, so after Clear (_sent null) the first
            // non-null snapshot is always sent.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
