using System;
using System.IO;
using System.IO.Compression;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Sync;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// Copies the host's world to a guest that joins: the host saves and sends its save file in
    /// chunks; the guest writes it to its co-op save slot, loads it through the game, and tells
    /// the host once it is in, which makes it a ready member of the session.
    /// </summary>
    internal sealed class WorldTransfer
    {
        /// <summary>Well under a chunk's 65,535-byte limit, so other traffic is not held up long.</summary>
        private const int ChunkBytes = 16 * 1024;

        private readonly CoopNet _net;
        private MemoryStream _incoming;
        private SaveSnapshotBeginMsg _begin;
        private int _nextChunk;
        private bool _loading;

        public WorldTransfer(CoopNet net)
        {
            _net = net;
            net.On<SaveSnapshotBeginMsg>(OnBegin);
            net.On<SaveSnapshotChunkMsg>(OnChunk);
            net.On<SaveSnapshotEndMsg>(OnEnd);
        }

        /// <summary>Guest: what the join is doing now, or "" when it is not receiving or loading a world.</summary>
        public string Progress { get; private set; } = "";

        /// <summary>Guest: the game plays, or is loading, the host's world rather than its own.</summary>
        public bool HoldsHostWorld => _inHostWorld || _loading;
        private bool _inHostWorld;

        /// <summary>Marks a save slot that holds a copy of a host's world; the file names the host.</summary>
        private static string HostCopyMark(int slot) => SaveLoadManager.SlotPath(slot) + ".host";

        public static bool IsHostCopy(int slot) => slot >= 0 && File.Exists(HostCopyMark(slot));

        /// <summary>Host: a guest is about to be sent the world.</summary>
        public event Action<NetPeer> Sending;

        /// <summary>Host: saves the world as it is now and sends the save to <paramref name="peer"/>.</summary>
        public void SendWorld(NetPeer peer)
        {
            Sending?.Invoke(peer);
            SaveLoadManager game = SaveLoadManager.instance;
            game.SaveGame();
            byte[] raw = File.ReadAllBytes(SaveLoadManager.SlotPath(game.currentSlot));
            byte[] packed = Pack(raw);
            int chunks = (packed.Length + ChunkBytes - 1) / ChunkBytes;
            peer.Send(new SaveSnapshotBeginMsg { TotalBytes = packed.Length, ChunkCount = chunks, RawBytes = raw.Length },
                DeliveryMethod.ReliableOrdered);
            for (int i = 0; i < chunks; i++)
            {
                var data = new byte[Math.Min(ChunkBytes, packed.Length - i * ChunkBytes)];
                Buffer.BlockCopy(packed, i * ChunkBytes, data, 0, data.Length);
                peer.Send(new SaveSnapshotChunkMsg { Index = i, Data = data }, DeliveryMethod.ReliableOrdered);
            }
            peer.Send(new SaveSnapshotEndMsg { Ok = true }, DeliveryMethod.ReliableOrdered);
            Plugin.Logger.LogInfo("[Join] Sent the world (" + raw.Length + " bytes) to #" + _net.PlayerNetIdForPeer(peer));
        }

        /// <summary>Guest, per frame: reports the world loaded once the game plays it.</summary>
        public void Tick()
        {
            if (!_loading || !GameState.playing || GameState.currentlyLoading) return;
            _loading = false;
            _inHostWorld = true;
            Progress = "";
            _net.Broadcast(new ClientWorldLoadedMsg { Ok = true }, DeliveryMethod.ReliableOrdered);
            Plugin.Logger.LogInfo("[Join] In the host's world");
        }

        /// <summary>Forgets a transfer that a session end cut short.</summary>
        public void Clear()
        {
            _incoming = null;
            _begin = null;
            _loading = false;
            _inHostWorld = false;
            Progress = "";
        }

        private void OnBegin(SaveSnapshotBeginMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer)) return;
            _begin = msg;
            _incoming = new MemoryStream(Math.Max(0, msg.TotalBytes));
            _nextChunk = 0;
            Progress = "Receiving the host's world";
        }

        private void OnChunk(SaveSnapshotChunkMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer) || _incoming == null) return;
            if (msg.Index != _nextChunk || _incoming.Length + msg.Data.Length > _begin.TotalBytes)
            {
                Fail("the host's world arrived damaged");
                return;
            }
            _incoming.Write(msg.Data, 0, msg.Data.Length);
            _nextChunk++;
            Progress = "Receiving the host's world (" + _nextChunk + "/" + _begin.ChunkCount + ")";
        }

        private void OnEnd(SaveSnapshotEndMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer) || _incoming == null) return;
            byte[] raw;
            try
            {
                if (!msg.Ok || _nextChunk != _begin.ChunkCount || _incoming.Length != _begin.TotalBytes)
                    throw new InvalidDataException("the host's world arrived incomplete");
                raw = Unpack(_incoming.ToArray());
                if (raw.Length != _begin.RawBytes) throw new InvalidDataException("the host's world arrived damaged");
            }
            catch (InvalidDataException e)
            {
                Fail(e.Message);
                return;
            }
            _incoming = null;
            int slot = CoopSettingsLogic.ClampSaveSlot(Plugin.Cfg.CoopSaveSlot.Value);
            string path = SaveLoadManager.SlotPath(slot);
            // The guest's copy goes to its co-op slot through the world save's backup rotation, so
            // the copy it had from an earlier session is kept as the newest backup.
            AtomicSaveFile.WriteWorld(path, n => path + ".world_backup_" + n, stream => stream.Write(raw, 0, raw.Length));
            File.WriteAllText(HostCopyMark(slot), _net.HostLabel);
            Progress = "Loading the host's world";
            _loading = true;
            SaveLoadManager.instance.LoadGame(slot);
        }

        private void Fail(string why)
        {
            Plugin.Logger.LogWarning("[Join] Could not take the host's world: " + why);
            _net.Broadcast(new ClientWorldLoadedMsg { Ok = false }, DeliveryMethod.ReliableOrdered);
            Clear();
            _net.Stop("");
        }

        private static byte[] Pack(byte[] raw)
        {
            var packed = new MemoryStream();
            using (var zip = new GZipStream(packed, CompressionLevel.Optimal, true)) zip.Write(raw, 0, raw.Length);
            return packed.ToArray();
        }

        private static byte[] Unpack(byte[] packed)
        {
            var raw = new MemoryStream();
            using (var zip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress)) zip.CopyTo(raw);
            return raw.ToArray();
        }
    }
}
