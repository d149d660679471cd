using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Avatar;
using SailwindCoop.Net;
using Steamworks;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Each player's look: the avatar chosen in the character studio is sent when it is saved and
    /// again when someone new is ready (a guest to the host, which relays it), and each member's
    /// avatar in this world wears the model of its look, as NpcAppearance resolves it among the
    /// session's looks (two auto sailors of one seed, or two players in one NPC's clothes, are told
    /// apart). A bundle look has no model here: its avatar stays plain.
    /// </summary>
    internal sealed class AvatarLookSync
    {
        /// <summary>The model stands on the feet, this far below the avatar's body (its middle).</summary>
        private const float FeetBelowBody = 0.9f;
        /// <summary>How often the game's NPC template is looked for while none is captured.</summary>
        private const float ScanSeconds = 5f;

        /// <summary>A member's model as worn now, and the resolved look it was built for.</summary>
        private sealed class Worn
        {
            internal GameObject Model;
            internal string Signature;
        }

        private readonly CoopNet _net;
        private readonly PlayerSync _players;
        /// <summary>Each member's look key, its own included.</summary>
        private readonly Dictionary<uint, string> _looks = new Dictionary<uint, string>();
        private readonly Dictionary<uint, Worn> _worn = new Dictionary<uint, Worn>();
        private string _sent;
        private bool _rosterChanged;
        private float _nextScan;

        internal AvatarLookSync(CoopNet net, PlayerSync players)
        {
            _net = net;
            _players = players;
            _net.OnRosterChanged += () => _rosterChanged = true;
        }

        private bool Active => GameState.playing && !GameState.currentlyLoading
            && _net.State == LinkState.Connected && _net.MyNetId != 0;

        /// <summary>
        /// A local selection as the others get it: a bare auto sailor is made this player's own by
        /// its identity (the Steam user, else none) and name.
        /// </summary>
        private static string WireKey(string selection)
        {
            string key = NpcAppearance.SanitizeSelection(selection);
            if (key.Length == 0) key = NpcAppearance.AutoKey;
            if (!NpcAppearance.IsAutoKey(key, out _, out bool seeded) || seeded) return key;
            string identity = SteamClient.IsValid ? SteamClient.SteamId.Value.ToString() : "";
            return NpcAppearance.FormatAutoWireKey(identity, Plugin.Cfg.PlayerName.Value);
        }

        /// <summary>Sends this player's look when it changed or the roster did, and dresses the avatars.</summary>
        internal void Tick()
        {
            if (!Active)
            {
                if (_sent != null || _looks.Count > 0) Clear();
                return;
            }
            string key = WireKey(Plugin.Cfg.AvatarSelection.Value);
            if (key != _sent || _rosterChanged)
            {
                _sent = key;
                _looks[_net.MyNetId] = key;
                _net.Broadcast(new AvatarChangeMsg { NetId = _net.MyNetId, BundleFile = key }, DeliveryMethod.ReliableOrdered);
            }
            if (_rosterChanged) DropGone();
            _rosterChanged = false;
            if (!NpcSkinLibrary.CanBuild && Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + ScanSeconds;
                NpcSkinLibrary.Scan(false);
            }
            foreach (KeyValuePair<uint, string> look in _looks)
                if (look.Key != _net.MyNetId) Dress(look.Key, look.Value);
        }

        /// <summary>
        /// The studio's preview of a selection as the others will see it: this player's own auto
        /// sailor, told apart from the session's looks as theirs are. False for a bundle, which
        /// has no preview.
        /// </summary>
        internal bool ResolvePreview(string selection, out NpcAppearance resolved, out bool isLegacy,
            out string legacyKey, out uint tintId, out string signature)
        {
            string key = WireKey(selection);
            NpcAppearance.ResolvePeerAppearance(_net.MyNetId, key, _looks, out resolved, out isLegacy, out tintId, out signature);
            legacyKey = isLegacy ? key : "";
            return NpcAppearance.IsNpcKey(key);
        }

        /// <summary>A member's look. The host takes the sender from the connection and relays it.</summary>
        internal void Receive(AvatarChangeMsg msg, NetPeer peer)
        {
            if (_net.Role == Role.Host)
            {
                uint from = _net.PlayerNetIdForPeer(peer);
                if (from == 0 || !_net.IsMemberReady(from)) return;
                msg.NetId = from;
                _net.RelayExcept(msg, peer, DeliveryMethod.ReliableOrdered);
            }
            if (msg.NetId == 0 || msg.NetId == _net.MyNetId || !Active) return;
            _looks[msg.NetId] = NpcAppearance.SanitizeSelection(msg.BundleFile);
        }

        /// <summary>Puts the member's model on its avatar, built anew when its resolved look changed.</summary>
        private void Dress(uint netId, string key)
        {
            Transform avatar = _players.AvatarOf(netId);
            Transform body = avatar != null ? avatar.Find(PlayerSync.BodyName) : null;
            if (body == null) return;
            NpcAppearance.ResolvePeerAppearance(netId, key, _looks, out NpcAppearance look, out bool legacy, out uint tint, out string signature);
            if (!_worn.TryGetValue(netId, out Worn worn)) _worn[netId] = worn = new Worn();
            if (worn.Model != null && worn.Signature == signature) return;
            if (worn.Model != null) Object.Destroy(worn.Model);
            worn.Model = legacy ? NpcSkinLibrary.BuildLegacyModel(key, tint) : NpcSkinLibrary.BuildModel(look);
            // Without the game's template (or for a bundle) there is nothing to wear yet.
            worn.Signature = worn.Model != null ? signature : null;
            if (worn.Model == null) return;
            worn.Model.name = "look";
            worn.Model.transform.SetParent(body, false);
            worn.Model.transform.localPosition = Vector3.down * FeetBelowBody;
            worn.Model.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Forgets the looks of members no longer ready.</summary>
        private void DropGone()
        {
            var ready = new HashSet<uint>();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (member.State == MemberJoinState.Ready) ready.Add(member.NetId);
            foreach (uint id in new List<uint>(_looks.Keys))
                if (id != _net.MyNetId && !ready.Contains(id)) Remove(id);
        }

        private void Remove(uint netId)
        {
            _looks.Remove(netId);
            if (_worn.TryGetValue(netId, out Worn worn) && worn.Model != null) Object.Destroy(worn.Model);
            _worn.Remove(netId);
        }

        /// <summary>Takes off every model and forgets the looks and what was sent.</summary>
        internal void Clear()
        {
            foreach (uint id in new List<uint>(_looks.Keys)) Remove(id);
            _sent = null;
            _rosterChanged = true;
        }
    }
}
