/*
 * Lets co-op sessions work with the Terra Incognita BepInEx plugin by checking that host and guest
 * generate the same islands. Install finds the plugin's static seed and spawned flags by
 * reflection and patches its save-seed reader. The host then packs its seed, the plugin assembly's
 * module id, a settings hash and the island layout found under the shifting world into a versioned
 * binary descriptor. On the guest, ValidateGuestWorld checks that descriptor before joining.
 * BeginGuestLoad stores the parsed world in _loading so the patch can substitute the host's seed,
 * ValidateLoadedWorld compares the islands generated afterwards, and EndGuestLoad clears _loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // The host sends its persisted seed and island layout so that a guest can
    // verify, and then reproduce, the same generated world.
    internal static class TerraIncognitaCompat
    {
        /// <summary>
        /// Plugin GUID looked up in the BepInEx chainloader; finding it is all that sets
        /// _installed.
        /// </summary>
        internal const string Guid = "com.terraincognita";

        /// <summary>
        /// Written as the descriptor's first byte, and Read rejects any other value.
        /// </summary>
        private const byte DescriptorVersion = 2;
        private const int HashSize = 32;
        /// <summary>
        /// Bounds the island count on both write and read, well inside the ushort count field.
        /// </summary>
        private const int MaxIslands = 128;
        /// <summary>
        /// Limit in UTF-8 bytes rather than characters, so the length fits the single prefix byte.
        /// </summary>
        private const int MaxIslandNameBytes = 64;
        /// <summary>
        /// Used by LayoutsMatch: world units for X and Z, degrees for yaw.
        /// </summary>
        private const float PositionTolerance = 1.0f;
        private const float YawTolerance = 0.5f;

        private static ConfigFile _config;
        private static FieldInfo _seed;
        private static FieldInfo _spawned;
        private static System.Guid _assemblyId;
        /// <summary>
        /// No BOM, and throws on invalid input, so bad name bytes surface as exceptions instead of
        /// replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// _installed means the plugin is present, and _ready means Install also resolved every
        /// member. If Install throws, the state is installed but not ready, which
        /// ValidateGuestWorld reports as an unverifiable build.
        /// </summary>
        private static bool _installed;
        private static bool _ready;

        private sealed class World
        {
            internal World(int seed, System.Guid assemblyId, byte[] settings, List<Island> layout)
            {
                Seed = seed;
                AssemblyId = assemblyId;
                Settings = settings;
                Layout = layout;
            }

            internal readonly int Seed;
            internal readonly System.Guid AssemblyId;
            internal readonly byte[] Settings;
            internal readonly List<Island> Layout;
        }

        /// <summary>
        /// Non-null only between BeginGuestLoad with non-empty data and EndGuestLoad; AfterReadSeed
        /// and ValidateLoadedWorld both read it.
        /// </summary>
        private static World _loading;

        /// <summary>
        /// Returns quietly when the plugin is absent. When it is present, the seed field must be a
        /// static int, the spawned field a static bool, and FromSave a static method returning int,
        /// or Install throws. The module version id distinguishes one exact build of the plugin
        /// assembly from another.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            _installed = Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info);
            if (!_installed) return;
            if (info.Instance == null) throw new InvalidOperationException("Terra Incognita is not loaded");
            var assembly = info.Instance.GetType().Assembly;
            var plugin = assembly.GetType("TerraIncognita.Plugin", true);
            var saveSeed = assembly.GetType("TerraIncognita.SaveSeed", true);
            _seed = AccessTools.DeclaredField(plugin, "Seed");
            _spawned = AccessTools.DeclaredField(plugin, "Spawned");
            var fromSave = AccessTools.DeclaredMethod(saveSeed, "FromSave", new[] { typeof(int) });
            if (_seed?.IsStatic != true || _seed.FieldType != typeof(int) ||
                _spawned?.IsStatic != true || _spawned.FieldType != typeof(bool) ||
                fromSave?.IsStatic != true || fromSave.ReturnType != typeof(int))
                throw new MissingMemberException("Terra Incognita 0.1.1 generation members");
            _config = info.Instance.Config;
            _assemblyId = assembly.ManifestModule.ModuleVersionId;
            harmony.Patch(fromSave, postfix: new HarmonyMethod(typeof(TerraIncognitaCompat), nameof(AfterReadSeed)));
            _ready = true;
        }

        // Substitutes the host's seed while the host's save copy is being loaded.
        private static void AfterReadSeed(int __0, ref int __result)
        {
            // __0 is FromSave's int argument, and the seed is replaced only when a guest load is
            // active and the transfer says that argument belongs to the host's copy. Failures are
            // logged, not thrown, so the game keeps the plugin's own result.
            try
            {
                if (_loading != null && (CoopBehaviour.Instance?.Transfer?.LoadingHostCopyFor(__0) ?? false)) __result = _loading.Seed;
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[Terra Incognita] Could not set the host's world seed: " + e.Message); }
        }

        /// <summary>
        /// An empty array means the plugin is not installed, which the guest reads as the host
        /// having no Terra Incognita world. Layout: version byte, int32 seed, 16-byte GUID, 32-byte
        /// hash, ushort count, then per island a length-prefixed name and X, Z, yaw floats. For
        /// example, one island named "reef" gives 55 + 1 + 4 + 12 = 72 bytes.
        /// </summary>
        internal static byte[] CaptureHostWorld()
        {
            if (!_installed) return Array.Empty<byte>();
            if (!_ready || !(bool)_spawned.GetValue(null)) throw new InvalidOperationException("the host's Terra Incognita world is unavailable for comparison");
            if (!TryCaptureLayout(out var layout)) throw new InvalidOperationException("the host's Terra Incognita island layout is unavailable");
            if (layout.Count > MaxIslands) throw new InvalidOperationException("the host's Terra Incognita world has too many islands to verify");
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, StrictUtf8))
            {
                bw.Write(DescriptorVersion);
                bw.Write((int)_seed.GetValue(null));
                bw.Write(_assemblyId.ToByteArray());
                bw.Write(SettingsHash());
                bw.Write((ushort)layout.Count);
                for (int i = 0; i < layout.Count; i++)
                {
                    var island = layout[i];
                    WriteIslandName(bw, island.Name);
                    bw.Write(island.X);
                    bw.Write(island.Z);
                    bw.Write(island.Yaw);
                }
                // Uses the same upper bound that Read enforces on incoming data.
                if (ms.Length > 16384) throw new InvalidOperationException("the host's Terra Incognita island layout is too large to send");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns null to allow the join, otherwise a message for the player. Malformed data makes
        /// Read throw InvalidDataException, which is not caught here. If this game has not spawned
        /// islands yet, a matching build and settings are enough, because the host's seed is
        /// substituted during loading.
        /// </summary>
        internal static string ValidateGuestWorld(byte[] data)
        {
            if (data == null || data.Length == 0)
                return _installed ? "Disable Terra Incognita to join this world's island layout" : null;
            if (!_ready)
                return _installed ? "This Terra Incognita build could not be verified" : "Install the host's Terra Incognita build to join this world";
            World host = Read(data);
            if (host.AssemblyId != _assemblyId) return "Install the same Terra Incognita build as the host";
            if (!host.Settings.SequenceEqual(SettingsHash())) return "Match the host's Terra Incognita world settings before joining";
            if (!(bool)_spawned.GetValue(null)) return null;

            // Once islands exist, the guest must already hold the host's seed and an equivalent
            // layout.
            if ((int)_seed.GetValue(null) != host.Seed || !TryCaptureLayout(out var local) || !LayoutsMatch(host.Layout, local))
                return "This game has already generated different Terra Incognita islands. Restart the game and join from the title screen";
            return null;
        }

        internal static void BeginGuestLoad(byte[] data)
        {
            // Empty data means the host has no plugin, so any earlier load state is dropped.
            _loading = data == null || data.Length == 0 ? null : Read(data);
        }

        /// <summary>
        /// Runs after loading; a null _loading means there is nothing to compare.
        /// </summary>
        internal static string ValidateLoadedWorld()
        {
            World host = _loading;
            if (host == null) return null;
            if (!(bool)_spawned.GetValue(null) ||
                (int)_seed.GetValue(null) != host.Seed ||
                !TryCaptureLayout(out var local) ||
                !LayoutsMatch(host.Layout, local))
                return "Terra Incognita generated a different island layout. Match the host's island mods and restart the game";
            return null;
        }

        internal static void EndGuestLoad() { _loading = null; }

        /// <summary>
        /// The minimum is the 55-byte header with no islands, and a zero count is rejected
        /// afterwards.
        /// </summary>
        private static World Read(byte[] data)
        {
            if (data == null || data.Length < 1 + sizeof(int) + 16 + HashSize + sizeof(ushort) || data.Length > 16384)
                throw new InvalidDataException("Invalid Terra Incognita world descriptor");
            using (var ms = new MemoryStream(data, false))
            using (var br = new BinaryReader(ms, StrictUtf8))
            {
                if (br.ReadByte() != DescriptorVersion) throw new InvalidDataException("Unknown Terra Incognita world descriptor version");
                int seed = br.ReadInt32();
                System.Guid assemblyId = new System.Guid(br.ReadBytes(16));
                byte[] settings = br.ReadBytes(HashSize);
                int count = br.ReadUInt16();
                // Each island needs at least 13 bytes (length byte plus three floats) before its
                // name bytes. So 2 islands with 20 bytes left (26 > 20) fail before any list is
                // allocated.
                if (count <= 0 || count > MaxIslands || count * (1 + sizeof(float) * 3) > ms.Length - ms.Position)
                    throw new InvalidDataException("Invalid Terra Incognita island count");
                var layout = new List<Island>(count);
                for (int i = 0; i < count; i++)
                {
                    var name = ReadIslandName(br, ms);
                    // Remaining bytes are checked before each read, because BinaryReader.ReadBytes
                    // returns a short array at end of stream instead of throwing.
                    if (ms.Length - ms.Position < sizeof(float) * 3) throw new InvalidDataException("Truncated Terra Incognita island record");
                    float x = br.ReadSingle();
                    float z = br.ReadSingle();
                    float yaw = br.ReadSingle();
                    if (string.IsNullOrEmpty(name) || !Finite(x) || !Finite(z) || !Finite(yaw)) throw new InvalidDataException("Invalid Terra Incognita island record");
                    layout.Add(new Island(name, x, z, yaw));
                }
                // Trailing bytes are rejected, so only an exactly sized descriptor is accepted.
                if (ms.Position != ms.Length) throw new InvalidDataException("Trailing Terra Incognita world descriptor bytes");
                return new World(seed, assemblyId, settings, layout);
            }
        }

        private static void WriteIslandName(BinaryWriter writer, string name)
        {
            byte[] bytes = StrictUtf8.GetBytes(name ?? "");
            // Names that encode to zero bytes or more than 64 bytes throw; TryCaptureLayout trims
            // and defaults names to stay within this range.
            if (bytes.Length == 0 || bytes.Length > MaxIslandNameBytes) throw new InvalidDataException("Terra Incognita island name is invalid");
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadIslandName(BinaryReader reader, MemoryStream stream)
        {
            if (stream.Length - stream.Position < 1) throw new InvalidDataException("Truncated Terra Incognita island name");
            int length = reader.ReadByte();
            if (length == 0 || length > MaxIslandNameBytes || length > stream.Length - stream.Position)
                throw new InvalidDataException("Invalid Terra Incognita island name length");
            byte[] bytes = reader.ReadBytes(length);
            try { return StrictUtf8.GetString(bytes); }
            catch (DecoderFallbackException) { throw new InvalidDataException("Invalid UTF-8 in Terra Incognita island name"); }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Config keys are sorted ordinally by section, then key, so declaration order does not
        /// change the hash. Both seed options are skipped because the seed is sent and compared on
        /// its own, and keyboard shortcuts are skipped too. BinaryWriter length-prefixes each
        /// string, so adjacent values cannot run together. _config is set only after Install
        /// succeeds, so callers check _ready first.
        /// </summary>
        private static byte[] SettingsHash()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            using (var sha = SHA256.Create())
            {
                foreach (ConfigDefinition key in _config.Keys.OrderBy(key => key.Section, StringComparer.Ordinal).ThenBy(key => key.Key, StringComparer.Ordinal))
                {
                    if (key.Key == "WorldSeed" || key.Key == "RandomSeedPerGame") continue;
                    ConfigEntryBase entry = _config[key];
                    if (entry.SettingType == typeof(KeyboardShortcut)) continue;
                    writer.Write(key.Section);
                    writer.Write(key.Key);
                    writer.Write(entry.GetSerializedValue());
                }
                // The writer is flushed and the stream rewound so the hash covers every written
                // byte from the start.
                writer.Flush();
                ms.Position = 0;
                return sha.ComputeHash(ms);
            }
        }

        /// <summary>
        /// Only direct children of the shifting world whose names carry the "terra incognita "
        /// prefix count as islands. Positions go through CoordSpace.LocalToReal so host and guest
        /// compare in the same frame, and yaw is the local Euler Y. An empty result counts as
        /// failure, like a missing world.
        /// </summary>
        private static bool TryCaptureLayout(out List<Island> result)
        {
            result = null;
            var world = Refs.shiftingWorld;
            if (world == null || !CoordSpace.Ready) return false;
            var layout = new List<Island>();
            foreach (Transform child in world)
            {
                if (child == null || !child.name.StartsWith("terra incognita ", StringComparison.Ordinal)) continue;
                string name = TrimIslandName(child.name.Substring("terra incognita ".Length));
                // An empty suffix becomes "island", so WriteIslandName never receives an empty
                // name.
                if (name.Length == 0) name = "island";
                Vector3 position = CoordSpace.LocalToReal(child.position);
                layout.Add(new Island(name, position.x, position.z, child.localEulerAngles.y));
            }
            if (layout.Count == 0) return false;
            result = layout;
            return true;
        }

        /// <summary>
        /// Removes characters from the end until the UTF-8 size is at most 64 bytes; 70 ASCII
        /// characters become 64. When a cut would leave a high surrogate last, that surrogate goes
        /// too, so the strict encoder never meets half a pair.
        /// </summary>
        private static string TrimIslandName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (StrictUtf8.GetByteCount(name) <= MaxIslandNameBytes) return name;
            var characters = name.ToCharArray();
            int length = characters.Length;
            while (length > 0 && StrictUtf8.GetByteCount(characters, 0, length) > MaxIslandNameBytes)
            {
                if (--length > 0 && char.IsHighSurrogate(characters[length - 1])) --length;
            }
            return new string(characters, 0, length);
        }

        private readonly struct Island
        {
            internal Island(string name, float x, float z, float yaw)
            {
                Name = name;
                X = x;
                Z = z;
                Yaw = yaw;
            }

            internal readonly string Name;
            internal readonly float X;
            internal readonly float Z;
            internal readonly float Yaw;
        }

        /// <summary>
        /// Matching ignores order: each host island claims the first unclaimed local island with
        /// the same ordinal name, X and Z within 1 unit, and yaw within 0.5°. DeltaAngle wraps the
        /// angles, so 359.8 and 0.1 differ by 0.3 and match. Equal counts plus one-to-one claims
        /// mean every island on each side is paired.
        /// </summary>
        private static bool LayoutsMatch(List<Island> host, List<Island> local)
        {
            if (host == null || local == null || host.Count != local.Count) return false;
            var matched = new bool[local.Count];
            for (int i = 0; i < host.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < local.Count; j++)
                {
                    if (matched[j]) continue;
                    var hostIsland = host[i];
                    var localIsland = local[j];
                    if (!string.Equals(hostIsland.Name, localIsland.Name, StringComparison.Ordinal)) continue;
                    if (Mathf.Abs(hostIsland.X - localIsland.X) > PositionTolerance || Mathf.Abs(hostIsland.Z - localIsland.Z) > PositionTolerance) continue;
                    if (Mathf.Abs(Mathf.DeltaAngle(hostIsland.Yaw, localIsland.Yaw)) > YawTolerance) continue;
                    matched[j] = true;
                    found = true;
                    break;
                }
                if (!found) return false;
            }
            return true;
        }
    }
}
