using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The local player's own co-op profile: what belongs to the player rather than to the world it
    /// plays in (charges still waiting for a host's answer, and so on). The journals write their
    /// entries into one string dictionary and read them back from it, and the profile is saved and
    /// loaded with the game's save.
    /// </summary>
    /// <remarks>
    /// The store is one file in the game's save folder, beside the save slots, rather than
    /// GameState.modData of a slot: a guest plays in a copy of the host's world, whose modData is the
    /// host's and is replaced on every join (and the co-op slot may be the player's own slot), so
    /// the player's profile has to live outside any one world to survive playing in a host's
    /// world. One file holds the one local player, whichever slot is played.
    /// </remarks>
    internal static class CoopProfile
    {
        private const string FileName = "SailwindCoop.profile";
        private const string FormatName = "SailwindCoopProfile";
        private const int FormatVersion = 1;

        /// <summary>
        /// The save record's itemParentObject of an item on the player's belt. A record names the
        /// scene object an item lies on (0 and up) or -1 for none; the player is not a scene object,
        /// so an item that travels with the player is read as this value. The stand-in world has
        /// no belt and never saves it.
        /// </summary>
        internal const int BeltParentObject = -2;

        /// <summary>Pending dog purchases, charged to the player's own wallet.</summary>
        internal static readonly DogPurchaseJournal DogPurchases = new DogPurchaseJournal();

        /// <summary>
        /// Cargo trades made in a host's world that wait for the host's receipt, and those left for
        /// the player to look over.
        /// </summary>
        internal static readonly CargoTradeJournal CargoTrades = new CargoTradeJournal();

        /// <summary>Sales made in a host's world that wait for the host's receipt.</summary>
        internal static readonly TradeSaleJournal TradeSales = new TradeSaleJournal();

        private const string AuthorKey = "SailwindCoop.Author";

        /// <summary>This player's own id, made once and kept here: the author its trades' sale lines name.</summary>
        internal static Guid Author { get; private set; } = Guid.NewGuid();

        /// <summary>The key prefixes of the journals above; a journal that joins adds its own.</summary>
        private static readonly string[] JournalPrefixes =
        {
            "SailwindCoop.DogPurchase.", "SailwindCoop.CargoTrade.", "SailwindCoop.CargoTradeReview.", AuthorKey,
            "SailwindCoop.TradeSale.",
            "SailwindCoop.VirtualCrew.",
        };

        /// <summary>
        /// Entries read that no journal here owns (a later version's, say): written back as they
        /// were, so saving with this version does not lose them.
        /// </summary>
        private static Dictionary<string, string> _others = new Dictionary<string, string>();

        /// <summary>
        /// The profile was read (or there was none yet). Until then nothing is written, so a file
        /// that could not be read is not replaced by an empty profile.
        /// </summary>
        private static bool _loaded;

        private static CoopLog.Repeat _faults;

        /// <summary>The profile file: in the game's save folder, beside the slots.</summary>
        internal static string FilePath => Path.Combine(Path.GetDirectoryName(SaveLoadManager.SlotPath(0)), FileName);

        /// <summary>
        /// An item the player carries on the belt: it belongs to the player, not to the world, so
        /// the world's checks pass it by.
        /// </summary>
        internal static bool IsPersonalBelt(SavePrefabData saved) =>
            saved != null && saved.itemParentObject == BeltParentObject;

        /// <summary>Loads the profile after the game loads a save, and saves it after the game saves.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(SaveLoadManager), nameof(SaveLoadManager.LoadGame), new[] { typeof(int) },
                target => harmony.Patch(target, postfix: new HarmonyMethod(typeof(CoopProfile), nameof(AfterLoad))));
            hooks.Install(typeof(SaveLoadManager), nameof(SaveLoadManager.SaveGame), Type.EmptyTypes,
                target => harmony.Patch(target, postfix: new HarmonyMethod(typeof(CoopProfile), nameof(AfterSave))));
            PatchHealth.Report("Player profile", hooks);
        }

        private static void AfterLoad() => PatchGuard.Run(Load, Report);

        private static void AfterSave() => PatchGuard.Run(SaveFromGame, Report);

        /// <summary>Reads the profile file into the journals; no file is an empty profile.</summary>
        internal static void Load()
        {
            string path = FilePath;
            var data = new Dictionary<string, string>();
            if (File.Exists(path) || File.Exists(path + ".bak"))
            {
                try
                {
                    data = AtomicSaveFile.Read(path, Read, out bool recovered);
                    if (recovered) Plugin.Logger.LogWarning("[Profile] " + path + " was damaged; its backup was read");
                }
                catch (Exception e)
                {
                    _loaded = false;
                    Plugin.Logger.LogWarning("[Profile] Could not read " + path + ", which is left as it is: " + (e.InnerException ?? e).Message);
                    DogPurchases.LoadProfile(null);
                    CargoTrades.LoadProfile(null);
                    TradeSales.LoadProfile(null);
                    VirtualCrewCompat.LoadProfile(null);
                    return;
                }
            }
            _loaded = true;
            _others = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> entry in data)
                if (Array.FindIndex(JournalPrefixes, prefix => entry.Key.StartsWith(prefix, StringComparison.Ordinal)) < 0)
                    _others[entry.Key] = entry.Value;
            // Each journal on its own, so one bad entry does not cost the others theirs.
            PatchGuard.Run(() => DogPurchases.LoadProfile(data), Report);
            PatchGuard.Run(() => CargoTrades.LoadProfile(data), Report);
            PatchGuard.Run(() => TradeSales.LoadProfile(data), Report);
            PatchGuard.Run(() => VirtualCrewCompat.LoadProfile(data), Report);
            if (data.TryGetValue(AuthorKey, out string author) && Guid.TryParseExact(author, "N", out Guid id)) Author = id;
        }

        /// <summary>Writes the journals' state to the profile file now.</summary>
        internal static void SaveFromGame()
        {
            if (!_loaded) return;
            var data = new Dictionary<string, string>(_others, StringComparer.Ordinal);
            DogPurchases.SaveProfile(data);
            CargoTrades.SaveProfile(data);
            TradeSales.SaveProfile(data);
            VirtualCrewCompat.SaveProfile(data);
            data[AuthorKey] = Author.ToString("N");
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicSaveFile.Write(path, stream => Write(stream, data));
        }

        private static Dictionary<string, string> Read(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                try
                {
                    if (reader.ReadString() != FormatName) throw new InvalidDataException("not a co-op profile");
                    int version = reader.ReadInt32();
                    if (version != FormatVersion) throw new InvalidDataException("profile format " + version + ", not " + FormatVersion);
                    int count = reader.ReadInt32();
                    if (count < 0 || count > stream.Length) throw new InvalidDataException("the profile has " + count + " entries");
                    var data = new Dictionary<string, string>(count, StringComparer.Ordinal);
                    for (int i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        data[key] = reader.ReadString();
                    }
                    if (stream.Position != stream.Length) throw new InvalidDataException("the profile has bytes after its entries");
                    return data;
                }
                catch (EndOfStreamException)
                {
                    throw new InvalidDataException("the profile ends inside an entry");
                }
            }
        }

        private static void Write(Stream stream, Dictionary<string, string> data)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(FormatName);
                writer.Write(FormatVersion);
                writer.Write(data.Count);
                foreach (KeyValuePair<string, string> entry in data)
                {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value ?? "");
                }
            }
        }

        private static void Report(Exception e) =>
            Plugin.Logger.ReportError("[Profile] The co-op profile failed", e, ref _faults);
    }
}
