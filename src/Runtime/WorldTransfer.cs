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
    /// the host once it is in, which makes it a ready member of the session. The host lists the
    /// items installed in its game (JoinWorldManifest) with the world, and the guest takes the world
    /// only if every item it uses is the same item here.
    /// </summary>
    internal sealed class WorldTransfer
    {
        /// <summary>Well under a chunk's 65,535-byte limit, so other traffic is not held up long.</summary>
        private const int ChunkBytes = 16 * 1024;

        private readonly CoopNet _net;
        private MemoryStream _incoming;
        private SaveSnapshotBeginMsg _begin;
        /// <summary>The host's installed items, from the begin message; null when the host sent none.</summary>
        private JoinWorldManifest _hostItems;
        internal JoinWorldManifest HostItems => _hostItems;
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

        /// <summary>
        /// Guest: why the last world the host sent was not taken (its items differ from this
        /// game's, or it arrived damaged), as the player reads it; "" when none was refused. It is
        /// kept after the session ends, for the window to show, until the next world arrives.
        /// </summary>
        public string Problem { get; private set; } = "";

        /// <summary>Guest: the game plays, or is loading, the host's world rather than its own.</summary>
        public bool HoldsHostWorld => _inHostWorld || _loading;
        private bool _inHostWorld;

        /// <summary>Guest: the game is loading the host's world (its copy in the co-op slot).</summary>
        public bool LoadingHostWorld => _loading;

        /// <summary>Guest: the game is loading the host's world, and <paramref name="slot"/> holds its copy.</summary>
        public bool LoadingHostCopyFor(int slot) => _loading && IsHostCopy(slot);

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
            peer.Send(new SaveSnapshotBeginMsg
            {
                TotalBytes = packed.Length, ChunkCount = chunks, RawBytes = raw.Length,
                WorldCompatibility = CaptureItems(),
            }, DeliveryMethod.ReliableOrdered);
            for (int i = 0; i < chunks; i++)
            {
                var data = new byte[Math.Min(ChunkBytes, packed.Length - i * ChunkBytes)];
                Buffer.BlockCopy(packed, i * ChunkBytes, data, 0, data.Length);
                peer.Send(new SaveSnapshotChunkMsg { Index = i, Data = data }, DeliveryMethod.ReliableOrdered);
            }
            peer.Send(new SaveSnapshotEndMsg { Ok = true }, DeliveryMethod.ReliableOrdered);
            Plugin.Logger.LogInfo("[Join] Sent the world (" + raw.Length + " bytes) to #" + _net.PlayerNetIdForPeer(peer));
        }

        /// <summary>
        /// Host: the items installed in this game, by PrefabsDirectory slot. Empty when they cannot
        /// be listed, which the guest takes as no list to check against.
        /// </summary>
        private static byte[] CaptureItems()
        {
            if (!SharedPrefabRegistry.TryGetDirectory(out UnityEngine.GameObject[] entries))
            {
                Plugin.Logger.LogWarning("[Join] The game has no item directory; the world goes without its item list");
                return Array.Empty<byte>();
            }
            try
            {
                var manifest = new JoinWorldManifest();
                SharedPrefabRegistry.Capture(entries, manifest);
                manifest.TerraWorld = TerraIncognitaCompat.CaptureHostWorld();
                ShatteredSeasCompat.CaptureWorldBoats(manifest);
                return manifest.Encode();
            }
            // Terra Incognita's capture throws InvalidOperationException when the host's islands
            // cannot be described.
            catch (Exception e) when (e is InvalidDataException || e is InvalidOperationException)
            {
                Plugin.Logger.LogWarning("[Join] The world goes without its item list: " + e.Message);
                return Array.Empty<byte>();
            }
        }

        /// <summary>Guest, per frame: reports the world loaded once the game plays it.</summary>
        public void Tick()
        {
            if (!_loading || !GameState.playing || GameState.currentlyLoading) return;
            _loading = false;
            // Terra Incognita spawned its islands during the load, from the host's seed; they must
            // be the host's islands.
            string islands = TerraIncognitaCompat.ValidateLoadedWorld();
            TerraIncognitaCompat.EndGuestLoad();
            if (islands != null)
            {
                Fail(islands);
                return;
            }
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
            _hostItems = null;
            _loading = false;
            _inHostWorld = false;
            Progress = "";
            TerraIncognitaCompat.EndGuestLoad();
        }

        private void OnBegin(SaveSnapshotBeginMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer)) return;
            Problem = "";
            _hostItems = null;
            if (msg.WorldCompatibility.Length > 0)
            {
                try
                {
                    _hostItems = JoinWorldManifest.Decode(msg.WorldCompatibility);
                }
                catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException || e is ArgumentException)
                {
                    Fail("the host's item list arrived damaged (" + e.Message + ")");
                    return;
                }
            }
            else
            {
                Plugin.Logger.LogInfo("[Join] The host sent no item list; its world's items are not checked");
            }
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
            // Checked before the copy is written, since the co-op slot may hold the player's own world.
            string problem = ItemProblem(raw);
            if (problem != null)
            {
                Fail(problem);
                return;
            }
            int slot = CoopSettingsLogic.ClampSaveSlot(Plugin.Cfg.CoopSaveSlot.Value);
            string path = SaveLoadManager.SlotPath(slot);
            // The guest's copy goes to its co-op slot through the world save's backup rotation, so
            // the copy it had from an earlier session is kept as the newest backup.
            AtomicSaveFile.WriteWorld(path, n => path + ".world_backup_" + n, stream => stream.Write(raw, 0, raw.Length));
            File.WriteAllText(HostCopyMark(slot), _net.HostLabel);
            Progress = "Loading the host's world";
            _loading = true;
            TerraIncognitaCompat.BeginGuestLoad(_hostItems?.TerraWorld);
            SaveLoadManager.instance.LoadGame(slot);
        }

        /// <summary>
        /// Why the host's save <paramref name="raw"/> cannot be played here: an item it uses is
        /// missing here or is another item than the host's in the same slot. Null when it fits.
        /// </summary>
        private string ItemProblem(byte[] raw)
        {
            if (_hostItems == null) return null;
            if (!SharedPrefabRegistry.TryGetDirectory(out UnityEngine.GameObject[] local))
                return "this game has no item directory to check the host's items against";
            // The game reads saves from files only, so the copy is read from a temporary one.
            string path = Path.Combine(Path.GetTempPath(), "SailwindCoop-host-world-" + Guid.NewGuid().ToString("N") + ".save");
            SaveContainer world;
            try
            {
                File.WriteAllBytes(path, raw);
                world = SaveLoadManager.ReadSlot(path);
            }
            catch (InvalidDataException e)
            {
                return "the host's world is not a save this game can read (" + e.Message + ")";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "its items could not be checked (" + e.Message + ")";
            }
            finally
            {
                try { File.Delete(path); }
                catch (IOException) { }
            }
            string mods = WorldModProblem(world);
            if (mods != null) return mods;
            string problem = SharedPrefabRegistry.WorldItemProblem(_hostItems, local, world, out bool missing);
            if (problem == null) return null;
            return problem + (missing ? ". Install the host's item packages and join again" : "");
        }

        /// <summary>
        /// Why the host's world cannot be played with this game's world mods: Terra Incognita's
        /// islands or Shattered Seas' boats differ from the host's. Null when they fit.
        /// </summary>
        private string WorldModProblem(SaveContainer world)
        {
            try
            {
                string islands = TerraIncognitaCompat.ValidateGuestWorld(_hostItems.TerraWorld);
                if (islands != null) return islands;
            }
            catch (InvalidDataException e)
            {
                return "the host's Terra Incognita world arrived damaged (" + e.Message + ")";
            }
            // A boat still waiting to register is refused too: the host's world is not held for it.
            return ShatteredSeasCompat.WorldBoatProblem(_hostItems, world, out bool _);
        }

        private void Fail(string why)
        {
            Problem = "Could not take the host's world: " + why;
            Plugin.Logger.LogWarning("[Join] " + Problem);
            // On screen at once; the window may also show Problem once the session has ended.
            CoopBehaviour.Notice(Problem);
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
