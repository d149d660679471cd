/*
 * Stops the shared world while joiners load, and checks that a joiner's items and packages match
 * the host's. JoinPause folds three pause causes (pending item-load uids, a timed settle hold and
 * a manual flag) into a reason set. WorldPauseClock turns that set into Time.timeScale and
 * Physics.autoSyncTransforms values, and JoinPause raises Changed when they shift. Tick must be
 * called regularly, or settle holds never end and stalled loads never time out. JoinWorldManifest
 * writes and reads a length-checked binary list of boat packages, prefab hashes and a world
 * descriptor, and ItemProblem explains a mismatching slot. KemyFurnitureCompat finds another
 * plugin by reflection and patches one method so that its result is reported to ItemSync.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // While any item load is pending, during a settle hold, or during a manual pause, the
    // WHOLE world stops. Reference-counted by pending item-load uids so overlapping spawn
    // waves can't unpause early. The timeout releases loads that never finish.
    // Freeze state is SET not toggled, so a pause you're already in is always reachable.
    // Wall-clock because the world clock is the thing being frozen.
    public sealed class JoinPause
    {
        /// <summary>
        /// Seconds of real time a load wave may stay pending before Tick drops every uid, measured
        /// from the first Hold of the wave and not from the latest.
        /// </summary>
        public float TimeoutSec = 120f;
        /// <summary>
        /// Uids of item loads still outstanding. Because it is a set, a repeated Hold for the same
        /// uid counts once and one Release clears it.
        /// </summary>
        private readonly HashSet<uint> _pending = new HashSet<uint>();
        /// <summary>
        /// Real time when _pending last went from empty to non-empty; later holds in the same wave
        /// do not update it.
        /// </summary>
        private float _heldAt;
        /// <summary>
        /// Real-time deadline of the settle hold. Any negative value means no hold, so -1 is the
        /// cleared state.
        /// </summary>
        private float _settleUntil = -1f;
        private readonly WorldPauseClock _clock = new WorldPauseClock();
        internal event System.Action Changed;
        internal SailwindCoop.Net.WorldPauseReason Reasons { get { return _clock.Reasons; } }
        internal uint Revision { get { return _clock.Revision; } }
        public bool Active { get { return Reasons != SailwindCoop.Net.WorldPauseReason.None; } }
        public bool Settling { get { return _settleUntil >= 0f; } }
        public int PendingCount { get { return _pending.Count; } }
        private bool _manual;
        internal bool Manual { get { return _manual; } }
        /// <summary>
        /// True only for the automatic causes; the manual flag is left out.
        /// </summary>
        internal bool Technical { get { return PendingCount != 0 || Settling; } }
        internal void SetManual(bool paused) { _manual = paused; ApplyReasons(); }

        public void HoldToSettle(float seconds)
        {
            // Replaces any earlier deadline instead of extending it: at realtime 100,
            // HoldToSettle(5) holds until 105, and a later HoldToSettle(1) at 101 moves the end to
            // 102.
            _settleUntil = Time.realtimeSinceStartup + seconds;
            ApplyReasons();
        }

        public void Hold(uint netId)
        {
            // Only the first hold of a wave stamps the start time, so the timeout in Tick bounds
            // the whole wave.
            if (_pending.Count == 0) _heldAt = Time.realtimeSinceStartup;
            _pending.Add(netId);
            ApplyReasons();
        }

        public void Release(uint netId)
        {
            // Unknown or already released uids change nothing and raise no Changed event.
            if (_pending.Remove(netId)) ApplyReasons();
        }

        public void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // An expired settle hold is ended first, so it clears even when no loads are pending.
            if (Settling && now >= _settleUntil) { _settleUntil = -1f; ApplyReasons(); }
            // Example with TimeoutSec 120 and _heldAt 10: at 130 the difference is exactly 120 and
            // the loads stay held; past 130 every pending uid is dropped at once.
            if (_pending.Count == 0 || now - _heldAt <= TimeoutSec) return;
            _pending.Clear();
            ApplyReasons();
            Plugin.Logger.LogWarning($"[JoinPause] Client load timed out after {TimeoutSec} s");
            SailwindCoop.Runtime.CoopBehaviour.Notice("A joining player never finished loading. They may be out of sync; have them rejoin.");
        }

        internal void SetResumeTimeScale(float value) => _clock.SetResumeScale(value);

        public void Clear()
        {
            // Resets every cause together. Because notify is false, Changed is not raised for this
            // reset even when the world unpauses.
            _pending.Clear();
            _settleUntil = -1f;
            _manual = false;
            ApplyReasons(false);
        }

        private void ApplyReasons(bool notify = true)
        {
            // The reason set is rebuilt from scratch on each call, so state is set rather than
            // toggled and repeating a call with the same inputs gives the same set.
            var reasons = _manual ? SailwindCoop.Net.WorldPauseReason.Manual :
                SailwindCoop.Net.WorldPauseReason.None;
            if (_pending.Count != 0) reasons |= SailwindCoop.Net.WorldPauseReason.Loading;
            if (Settling) reasons |= SailwindCoop.Net.WorldPauseReason.Settling;
            // Current engine values are passed by ref so the clock can hand back the ones matching
            // the new reasons.
            float time = Time.timeScale;
            bool sync = Physics.autoSyncTransforms;
            // When the clock reports no change, nothing is written, logged or announced.
            if (!_clock.SetReasons(reasons, ref time, ref sync)) return;
            // Only values that differ are written, so engine settings that already match stay
            // untouched.
            if (Time.timeScale != time) Time.timeScale = time;
            if (Physics.autoSyncTransforms != sync) Physics.autoSyncTransforms = sync;
            Plugin.Logger.LogInfo($"[WorldPause] reasons={reasons}, timeScale={time}");
            if (notify) Changed?.Invoke();
        }

    }

    // Host-owned description of the exact item identities and mod packages a world requires.
    internal sealed class JoinWorldManifest
    {
        /// <summary>
        /// MaxBytes bounds both the encoded size and the input Decode accepts; the hash sizes are
        /// the fixed lengths Decode reads for prefab and boat hashes.
        /// </summary>
        internal const int MaxBytes = 60000, PrefabHashBytes = 16, BundleHashBytes = 32;
        /// <summary>
        /// MaxNameBytes allows 4 bytes per char, 192 in all, which is still below the 255 limit of
        /// the one-byte length prefix.
        /// </summary>
        private const int MaxNameChars = 48, MaxNameBytes = MaxNameChars * 4,
            MaxPrefabs = 2857, MaxBoats = 3;
        internal const int MaxTerraBytes = 16384;
        /// <summary>
        /// Keyed by item slot index; Decode rejects negative and duplicate keys.
        /// </summary>
        internal readonly Dictionary<int, PrefabIdentity> Prefabs =
            new Dictionary<int, PrefabIdentity>();
        internal readonly Dictionary<int, BoatRequirement> Boats =
            new Dictionary<int, BoatRequirement>();
        internal byte[] TerraWorld = Array.Empty<byte>();
        internal readonly struct PrefabIdentity
        {
            internal readonly string Name;
            internal readonly byte[] Hash;
            internal PrefabIdentity(string name, byte[] hash) { Name = name; Hash = hash; }
        }
        internal readonly struct BoatRequirement
        {
            internal readonly string Version;
            internal readonly byte[] Hash;
            internal BoatRequirement(string version, byte[] hash) { Version = version; Hash = hash; }
        }

        /// <summary>
        /// Writes no byte-order mark, and invalid bytes throw instead of becoming replacement
        /// characters, so a corrupted name makes Decode fail.
        /// </summary>
        private static readonly System.Text.UTF8Encoding TextEncoding =
            new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Layout: a byte boat count, then for each boat a ushort index, a name and a 32-byte hash;
        /// a ushort prefab count, then for each prefab an int index, a 16-byte hash and a name;
        /// then a ushort descriptor length and its bytes.
        /// </summary>
        internal byte[] Encode()
        {
            // Counts are checked before writing because the byte and ushort casts below would
            // otherwise wrap without error.
            if (Prefabs.Count == 0 || Prefabs.Count > MaxPrefabs || Boats.Count > MaxBoats)
                throw new System.IO.InvalidDataException(
                    "the world has an unsupported number of registered items or boat packages");
            if (TerraWorld.Length > MaxTerraBytes)
                throw new System.IO.InvalidDataException(
                    "the Terra Incognita world descriptor is too large");
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream, TextEncoding))
            {
                writer.Write((byte)Boats.Count);
                foreach (var boat in Boats)
                {
                    writer.Write((ushort)boat.Key);
                    WriteName(writer, boat.Value.Version);
                    writer.Write(boat.Value.Hash);
                }
                writer.Write((ushort)Prefabs.Count);
                foreach (var item in Prefabs)
                {
                    writer.Write(item.Key);
                    writer.Write(item.Value.Hash);
                    WriteName(writer, item.Value.Name);
                }
                writer.Write((ushort)TerraWorld.Length);
                writer.Write(TerraWorld);
                // The total can only be checked after writing, since names vary in encoded length.
                if (stream.Length > MaxBytes)
                    throw new System.IO.InvalidDataException("the registered item list is too large to send while joining");
                return stream.ToArray();
            }
        }
        internal static JoinWorldManifest Decode(byte[] data)
        {
            if (data == null || data.Length == 0 || data.Length > MaxBytes)
                throw new System.IO.InvalidDataException("the world compatibility list is missing or too large");
            using (var stream = new System.IO.MemoryStream(data, false))
            using (var reader = new System.IO.BinaryReader(stream, TextEncoding))
            {
                var manifest = new JoinWorldManifest();
                int boatCount = reader.ReadByte();
                if (boatCount > MaxBoats) throw new System.IO.InvalidDataException(
                    "too many required boat packages");
                for (int i = 0; i < boatCount; i++)
                {
                    int index = reader.ReadUInt16();
                    string version = ReadName(reader);
                    byte[] hash = ReadHash(reader, BundleHashBytes);
                    // Index 0, an empty version and a repeated index are all rejected.
                    if (index == 0 || version.Length == 0 || manifest.Boats.ContainsKey(index))
                        throw new System.IO.InvalidDataException("invalid required boat package");
                    manifest.Boats.Add(index, new BoatRequirement(version, hash));
                }
                int count = reader.ReadUInt16();
                // Each entry takes at least 21 bytes (4 index, 16 hash, 1 name length), so a count
                // needing more than the remaining bytes fails before the loop; for example, 100
                // items need at least 2100 bytes left.
                if (count == 0 || count > MaxPrefabs || count * 21 > stream.Length - stream.Position)
                    throw new System.IO.InvalidDataException("invalid registered item count");
                for (int i = 0; i < count; i++)
                {
                    int index = reader.ReadInt32();
                    byte[] hash = ReadHash(reader, PrefabHashBytes);
                    string name = ReadName(reader);
                    if (index < 0 || manifest.Prefabs.ContainsKey(index))
                        throw new System.IO.InvalidDataException("invalid or duplicate item index");
                    manifest.Prefabs.Add(index, new PrefabIdentity(name, hash));
                }
                int terraLength = reader.ReadUInt16();
                // The length must match the remaining bytes exactly, so any trailing data after
                // the descriptor is rejected too.
                if (terraLength > MaxTerraBytes || terraLength != stream.Length - stream.Position)
                    throw new System.IO.InvalidDataException("invalid Terra Incognita world descriptor length");
                manifest.TerraWorld = terraLength == 0
                    ? Array.Empty<byte>() : ReadHash(reader, terraLength);
                return manifest;
            }
        }
        /// <summary>
        /// Returns null when the slot matches and a readable reason otherwise; local is null when
        /// this side has no item in the slot.
        /// </summary>
        internal string ItemProblem(int index, PrefabIdentity? local = null)
        {
            PrefabIdentity expected;
            if (!Prefabs.TryGetValue(index, out expected))
                return "the host's save uses item slot " + index + ", which is missing on the host";
            if (!local.HasValue)
                return "item slot " + index + " is '" + expected.Name + "' on the host and is missing here";
            var actual = local.Value;
            // Only hashes are compared, so an item with a different name but the same hash passes.
            if (!ModCatalog.Equal(expected.Hash, actual.Hash))
                return "item slot " + index + " differs: host '" + expected.Name + "' (" + ShortHash(expected.Hash) +
                    "), local '" + actual.Name + "' (" + ShortHash(actual.Hash) + ")";
            return null;
        }
        /// <summary>
        /// Shows the first 4 bytes as 8 hex digits, so the hash needs at least 4 bytes.
        /// </summary>
        private static string ShortHash(byte[] hash) =>
            BitConverter.ToString(hash, 0, 4).Replace("-", "");
        private static void WriteName(System.IO.BinaryWriter writer, string value)
        {
            // Null is written as an empty name and read back as an empty string.
            value = value ?? "";
            if (value.Length > MaxNameChars)
            {
                int keep = MaxNameChars;
                // Drops a trailing high surrogate so the cut never splits a pair, which the
                // throwing encoder would reject.
                if (char.IsHighSurrogate(value[keep - 1])) keep--;
                value = value.Substring(0, keep);
            }
            var bytes = TextEncoding.GetBytes(value);
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }
        private static string ReadName(System.IO.BinaryReader reader)
        {
            int length = reader.ReadByte();
            // The one-byte length is capped before any bytes are read.
            if (length > MaxNameBytes)
                throw new System.IO.InvalidDataException("world compatibility name is too long");
            return TextEncoding.GetString(ReadHash(reader, length));
        }
        /// <summary>
        /// Used for any fixed-length block, not only hashes. ReadBytes returns fewer bytes at the
        /// end of the stream, so a short result means the input was truncated.
        /// </summary>
        private static byte[] ReadHash(System.IO.BinaryReader reader, int length)
        {
            var hash = reader.ReadBytes(length);
            if (hash.Length != length) throw new System.IO.InvalidDataException("truncated world compatibility list");
            return hash;
        }
    }

    // AutoLeveler moves furniture directly, bypassing the normal hold->grab path, so its
    // result is replayed as an item state change.
    // Patched by name because the Kemy assembly isn't referenceable from this project.
    public static class KemyFurnitureCompat
    {
        public const string Guid = "com.kemy.kemyfurniture";
        private const string AssemblyName = "KemyFurniture";
        private static System.Reflection.MethodInfo _executeLevel;
        public static bool IsInstalled { get; private set; }
        public static bool SyncEnabled { get; private set; }

        public static void Init()
        {
            // All state is reset first, so a repeat call reflects only what is loaded at that
            // moment.
            IsInstalled = false;
            SyncEnabled = false;
            _executeLevel = null;
            try
            {
                BepInEx.PluginInfo info;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info) || info == null)
                    return;
                IsInstalled = true;
                // Prefers the assembly of the running plugin instance and otherwise scans the
                // loaded assemblies for AssemblyName.
                var assembly = (info.Instance != null ? info.Instance.GetType().Assembly : null)
                    ?? System.Linq.Enumerable.FirstOrDefault(System.AppDomain.CurrentDomain.GetAssemblies(),
                        a => a.GetName().Name == AssemblyName);
                var type = assembly?.GetType("KemyFurniture.Core.AutoLeveler");
                // Only an overload taking a single ShipItem is matched; any other signature leaves
                // sync disabled.
                _executeLevel = type != null
                    ? HarmonyLib.AccessTools.Method(type, "ExecuteLevel", new[] { typeof(ShipItem) })
                    : null;
                SyncEnabled = _executeLevel != null;
                if (SyncEnabled)
                    Plugin.Logger.LogInfo("[KemyFurnitureCompat] KemyFurnitureMod detected; AutoLeveler sync enabled.");
                else
                    Plugin.Logger.LogWarning("[KemyFurnitureCompat] KemyFurnitureMod detected, but AutoLeveler.ExecuteLevel not found.");
            }
            catch (System.Exception e) { SyncEnabled = false; Plugin.Logger.LogWarning("[KemyFurnitureCompat] Detection threw: " + e.Message); }
        }

        public static void ApplyPatches(HarmonyLib.Harmony harmony)
        {
            // Does nothing unless Init found the method, so Init must run first.
            if (!SyncEnabled || _executeLevel == null) return;
            try
            {
                // A failed patch turns SyncEnabled off, so the flag reflects whether the postfix
                // is actually installed.
                harmony.Patch(_executeLevel,
                    postfix: new HarmonyLib.HarmonyMethod(typeof(KemyFurnitureCompat), nameof(PostExecuteLevel)));
            }
            catch (System.Exception e) { SyncEnabled = false; Plugin.Logger.LogWarning("[KemyFurnitureCompat] Patching threw: " + e.Message); }
        }

        // Postfix on AutoLeveler.ExecuteLevel(ShipItem).
        private static void PostExecuteLevel(ShipItem __0, bool __result)
        {
            // Exceptions are logged and swallowed here, so a sync failure never propagates into
            // the other plugin's call.
            try
            {
                // __0 is the first argument by position and __result is the original return value;
                // only successful levels of a real item are reported.
                if (!__result || __0 == null) return;
                var coop = SailwindCoop.Runtime.CoopBehaviour.Instance;
                // Skipped outside a co-op session, and a missing instance also counts as not
                // playing.
                if (coop?.PlayingCoop != true) return;
                ItemSync.Instance?.NotifyItemStateChanged(__0, "kemy-autolevel");
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning("[KemyFurnitureCompat] PostExecuteLevel: " + ex.Message); }
        }
    }
}
