using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The players' belts: what each member carries in its belt slots is worn on its avatar in the
    /// others' worlds. A member sends its belt when it changes (a guest to the host, which relays it),
    /// and again when someone new is ready; each avatar wears plain copies of the items.
    /// </summary>
    internal sealed class BeltSync
    {
        /// <summary>The belt hangs this far below the avatar's root (the middle of the body) and out from it.</summary>
        private const float WaistHeight = -0.05f;
        private const float WaistRadius = 0.22f;
        /// <summary>The slots spread over this arc (degrees) around the hips, from one side to the other.</summary>
        private const float BeltArc = 200f;

        /// <summary>Another member's belt as this game shows it.</summary>
        private sealed class Worn
        {
            internal readonly int[] Prefabs = new int[BeltStateMsg.Slots];
            internal readonly GameObject[] Copies = new GameObject[BeltStateMsg.Slots];
        }

        private readonly CoopNet _net;
        private readonly PlayerSync _players;
        private readonly Dictionary<uint, Worn> _worn = new Dictionary<uint, Worn>();
        private readonly int[] _sentPrefabs = new int[BeltStateMsg.Slots];
        private byte _sentLit;
        private bool _hasSent;
        private bool _rosterChanged;

        internal BeltSync(CoopNet net, PlayerSync players)
        {
            _net = net;
            _players = players;
            // A member that becomes ready gets every belt again; one that leaves takes its own.
            _net.OnRosterChanged += () => _rosterChanged = true;
        }

        private bool Active => GameState.playing && !GameState.currentlyLoading
            && _net.State == LinkState.Connected && _net.MyNetId != 0;

        /// <summary>Sends this player's belt when it changed or the roster did.</summary>
        internal void Tick()
        {
            if (!Active)
            {
                if (_hasSent || _worn.Count > 0) Clear();
                return;
            }
            if (_rosterChanged) DropGone();
            var msg = new BeltStateMsg { NetId = _net.MyNetId };
            ReadLocal(msg);
            bool changed = !_hasSent || msg.Lit != _sentLit;
            for (int i = 0; i < BeltStateMsg.Slots; i++) changed |= msg.Prefabs[i] != _sentPrefabs[i];
            if (!changed && !_rosterChanged) return;
            _rosterChanged = false;
            msg.Prefabs.CopyTo(_sentPrefabs, 0);
            _sentLit = msg.Lit;
            _hasSent = true;
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>The local belt: each slot's item prefab (-1 empty) and which of them are lit.</summary>
        private static void ReadLocal(BeltStateMsg msg)
        {
            for (int i = 0; i < BeltStateMsg.Slots; i++) msg.Prefabs[i] = -1;
            foreach (GPButtonInventorySlot slot in Object.FindObjectsOfType<GPButtonInventorySlot>())
            {
                if (slot.slotIndex < 0 || slot.slotIndex >= BeltStateMsg.Slots || slot.currentItem == null) continue;
                SaveablePrefab saveable = slot.currentItem.GetComponent<SaveablePrefab>();
                if (saveable == null) continue;
                msg.Prefabs[slot.slotIndex] = saveable.prefabIndex;
                Light light = slot.currentItem.GetComponentInChildren<Light>(true);
                if (light != null && light.enabled) msg.Lit |= (byte)(1 << slot.slotIndex);
            }
        }

        /// <summary>A member's belt. The host takes the sender from the connection and relays it.</summary>
        internal void Receive(BeltStateMsg msg, NetPeer peer)
        {
            if (_net.Role == Role.Host)
            {
                uint from = _net.PlayerNetIdForPeer(peer);
                if (from == 0 || !_net.IsMemberReady(from)) return;
                msg.NetId = from;
                _net.RelayExcept(msg, peer, DeliveryMethod.ReliableOrdered);
            }
            if (msg.NetId == _net.MyNetId || !Active) return;
            if (!_worn.TryGetValue(msg.NetId, out Worn worn)) _worn[msg.NetId] = worn = new Worn();
            for (int i = 0; i < BeltStateMsg.Slots; i++)
            {
                if (worn.Prefabs[i] != msg.Prefabs[i] || worn.Copies[i] == null)
                {
                    if (worn.Copies[i] != null) Object.Destroy(worn.Copies[i]);
                    worn.Prefabs[i] = msg.Prefabs[i];
                    worn.Copies[i] = CopyOf(msg.Prefabs[i]);
                }
                Light light = worn.Copies[i] != null ? worn.Copies[i].GetComponentInChildren<Light>(true) : null;
                if (light != null) light.enabled = (msg.Lit & (1 << i)) != 0;
            }
        }

        /// <summary>A plain copy of an item prefab to wear: its look only, no item, body or saving.</summary>
        private static GameObject CopyOf(int prefabIndex)
        {
            GameObject[] prefabs = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (prefabIndex < 0 || prefabs == null || prefabIndex >= prefabs.Length || prefabs[prefabIndex] == null) return null;
            GameObject copy = Object.Instantiate(prefabs[prefabIndex]);
            copy.name = "belt " + prefabs[prefabIndex].name;
            foreach (Component part in copy.GetComponentsInChildren<Component>(true))
                if (!(part is Transform || part is Renderer || part is MeshFilter || part is Light)) Object.DestroyImmediate(part);
            copy.SetActive(false);
            return copy;
        }

        /// <summary>
        /// Hangs each worn item at the hips of its member's avatar, after the avatars have taken this
        /// frame's pose; hidden while the avatar is.
        /// </summary>
        internal void LatePlace()
        {
            foreach (KeyValuePair<uint, Worn> member in _worn)
            {
                Transform avatar = _players.AvatarOf(member.Key);
                for (int i = 0; i < BeltStateMsg.Slots; i++)
                {
                    GameObject copy = member.Value.Copies[i];
                    if (copy == null) continue;
                    bool shown = avatar != null && avatar.gameObject.activeInHierarchy;
                    if (copy.activeSelf != shown) copy.SetActive(shown);
                    if (!shown) continue;
                    float angle = (i / (float)(BeltStateMsg.Slots - 1) - 0.5f) * BeltArc;
                    Vector3 local = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, WaistHeight, WaistRadius);
                    copy.transform.SetPositionAndRotation(avatar.TransformPoint(local), avatar.rotation * Quaternion.Euler(0f, angle, 0f));
                }
            }
        }

        /// <summary>Takes off the belts of members no longer in the session.</summary>
        private void DropGone()
        {
            var ready = new HashSet<uint>();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (member.State == MemberJoinState.Ready) ready.Add(member.NetId);
            foreach (uint id in new List<uint>(_worn.Keys))
                if (!ready.Contains(id)) Remove(id);
        }

        private void Remove(uint netId)
        {
            foreach (GameObject copy in _worn[netId].Copies)
                if (copy != null) Object.Destroy(copy);
            _worn.Remove(netId);
        }

        /// <summary>Takes off every worn belt and forgets what was sent.</summary>
        internal void Clear()
        {
            foreach (uint id in new List<uint>(_worn.Keys)) Remove(id);
            _hasSent = false;
            _sentLit = 0;
            _rosterChanged = true;
        }
    }
}
