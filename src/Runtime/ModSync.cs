using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Sync;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The mod list check of a join. The host sends its mod list first; the guest compares it with
    /// its own and answers, asking the player first when they differ; the host sends its world
    /// only to a guest that goes on.
    /// </summary>
    internal sealed class ModSync
    {
        private readonly CoopNet _net;
        private readonly WorldTransfer _transfer;
        private ModCheckResult _result;

        public ModSync(CoopNet net, WorldTransfer transfer)
        {
            _net = net;
            _transfer = transfer;
            net.On<ModListMsg>(OnModList);
            net.On<ModSyncResultMsg>(OnResult);
        }

        /// <summary>Guest: the player is asked whether to join with other mods than the host's.</summary>
        public bool Deciding => _result != null;
        /// <summary>The differences, one a line.</summary>
        public string Text => _result?.Text ?? "";
        public bool CanJoinAnyway => _result != null && _result.CanJoinAnyway;

        /// <summary>Host: a guest joined; it gets the mod list before anything of the world.</summary>
        public void SendList(NetPeer peer)
        {
            peer.Send(ModCheck.HostList(message => Plugin.Logger.LogWarning(message)), DeliveryMethod.ReliableOrdered);
        }

        public void JoinAnyway()
        {
            if (!CanJoinAnyway) return;
            Answer(ModSyncDecision.Mismatch);
        }

        public void Cancel()
        {
            if (!Deciding) return;
            Answer(ModSyncDecision.Refused);
            _net.Stop("");
        }

        /// <summary>Forgets a question that a session end made moot.</summary>
        public void Clear() => _result = null;

        private void OnModList(ModListMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer)) return;
            ModCheckResult result = ModCheck.Compare(msg);
            _result = result;
            if (!result.Differs) Answer(ModSyncDecision.Match);
            else Plugin.Logger.LogInfo("[Mods] The host's mods differ:\n" + result.Text);
        }

        private void Answer(ModSyncDecision decision)
        {
            _net.Broadcast(new ModSyncResultMsg { Decision = decision, Features = _net.ModFeatures }, DeliveryMethod.ReliableOrdered);
            _result = null;
        }

        private void OnResult(ModSyncResultMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Host) return;
            uint guest = _net.PlayerNetIdForPeer(peer);
            if (msg.Decision == ModSyncDecision.Refused)
            {
                Plugin.Logger.LogInfo("[Mods] #" + guest + " did not join with other mods");
                return;
            }
            if (msg.Decision == ModSyncDecision.Mismatch) Plugin.Logger.LogInfo("[Mods] #" + guest + " joins with other mods");
            _transfer.SendWorld(peer);
        }
    }
}
