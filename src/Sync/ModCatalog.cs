/*
 * Builds a list of mod entries from the plugins loaded under a Plugins folder, recording each
 * entry's files with sizes and SHA-256 hashes, and compares such a list against this machine's
 * folder and loaded plugins. Build groups plugins into units through TryUnit: a unit is either a
 * top-level folder or one loose file. BuildFolder or BuildSingle then lists and hashes each unit's
 * files. Compare grades each host entry, moving from plugin presence and versions to the
 * fixed-folder package checks and finally SameDlls. CompareSettings and ClimateSettingsProblem
 * check config values against the SimulationSettings table, which, with the constants, is the only
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The mod list's low-level rules. The host sends what is in its Plugins folder; a friend
    /// compares the list with its own. Scheduler markers and PDB debug files belong to the
    /// machine, not the game, and are left out.
    ///
    /// A mod installed in a folder is identified by that folder; a mod loose in Plugins is
    /// identified by its one file.
    /// </summary>
    public static class ModCatalog
    {
        /// <summary>
        /// Each row gives a mod's display name, its guid, a config section and key, and a note on
        /// when a change applies; DescribeSetting appends that note to its message. CompareSettings
        /// ignores any host setting whose guid, section and key match no row here. FindRule returns
        /// the first matching row. ClimateSettingsProblem checks the Climate rows in the order
        /// written, so reordering them changes which mismatch is reported first.
        /// </summary>
        public static readonly ModSettingRule[] SimulationSettings = new ModSettingRule[]
        {
            // Ship Shuffle. Takes effect when generation starts, so on world load.
            new ModSettingRule("Ship Shuffle", ShipShuffleGuid, "General", "Enabled",
                "takes effect on world load"),

            // Scrambled Seas: randomises islands, wind, currents, spawns and friendly
            // generation.
            new ModSettingRule("Scrambled Seas", ScrambledSeasGuid, "World", "Eastwind Fix",
                "takes effect on world load"),

            // Climate: "Settings" is its standard section, "Wind Settings" its wind tuning.
            new ModSettingRule("Climate", ClimateGuid, "Settings", "Days In A Year",
                "takes effect at once"),
            new ModSettingRule("Climate", ClimateGuid, "Settings", "Enable Custom Winds",
                "takes effect at once"),
            new ModSettingRule("Climate", ClimateGuid, "Wind Settings", "Maximum Trade Wind Speed",
                "takes effect at midnight or on reload"),
            new ModSettingRule("Climate", ClimateGuid, "Wind Settings",
                "Pressure Cell Max Wind Contribution", "takes effect at once"),
            new ModSettingRule("Climate", ClimateGuid, "Wind Settings", "Wind Stability",
                "takes effect at once"),

            // Shipyard Expansion: cosmetic variants, decided while a hull is built.
            new ModSettingRule("Shipyard Expansion", "com.nandbrew.shipyardexpansion", "Settings",
                "Add lug sails", "needs a restart"),
            new ModSettingRule("Shipyard Expansion", "com.nandbrew.shipyardexpansion", "Settings",
                "Link topmasts", "needs a restart"),

            // Towable Boats.
            new ModSettingRule("Towable Boats", "com.nandbrew.towableboats", "Settings",
                "Small boats can tow", "needs a restart"),

            // Anchor Improvements: "Resize brig anchor" is decided once, when the mod sees
            // the brig.
            new ModSettingRule("Anchor Improvements", "com.nandbrew.anchorimprovements", "Options",
                "Resize brig anchor", "needs a reload"),

            // Economy Overhaul.
            new ModSettingRule("Economy Overhaul", "DogEggz.EconomyOverhaul", "Traders",
                "Visible traders", "takes effect at once"),

            // Boat Colors: custom sails need every boat to agree on the colours.
            new ModSettingRule("Boat Colors", "com.nandbrew.boatcolors", "Sails",
                "Use Custom Sail Colors", "needs a restart"),
            new ModSettingRule("Boat Colors", "com.nandbrew.boatcolors", "Sails",
                "Custom Sail Color 1", "takes effect at once"),
            new ModSettingRule("Boat Colors", "com.nandbrew.boatcolors", "Sails",
                "Custom Sail Color 2", "takes effect at once"),

            // More Sailwind Sails: it must match the host's or the crew will not all see the
            // same sail shape.
            new ModSettingRule("MoreSailwindSails", "com.august.moresailwindsails", "Diagnostics",
                "ForceSheetFallbacks", "needs a restart"),

            // SimpleTides: solar-day tides, the antipodal picture, the five regional tides
            // and their port offsets.
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Options",
                "Solar tides", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Options",
                "Antipodal tides", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional tides",
                "Al Ankh", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional tides",
                "Aestrin", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional tides",
                "Emerald", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional tides",
                "Fire Fish", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional tides",
                "Chronos", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional offsets",
                "Al Ankh", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional offsets",
                "Aestrin", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional offsets",
                "Emerald", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional offsets",
                "Fire Fish", "takes effect at once"),
            new ModSettingRule("SimpleTides", "com.nandbrew.simpletides", "Regional offsets",
                "Chronos", "takes effect at once"),

            // BetterStoves: every boat must cook the same.
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Cabin Stove",
                "Stove size", "needs a restart"),
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Cabin Stove",
                "Firewood it holds", "needs a restart"),
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Cabin Stove",
                "Hours a full load burns", "takes effect at once"),
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Cabin Stove",
                "Logs burning at once", "takes effect at once"),
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Galley Range",
                "Boiler capacity (units of water)", "needs a restart"),
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Galley Range",
                "Firewood it holds", "needs a restart"),
            new ModSettingRule("BetterStoves", "com.dixiecapt.sailwind.betterstoves", "Galley Range",
                "Logs burning at once", "takes effect at once"),

            // Tent and Plank.
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Wood plank",
                "Hammering time", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Wood plank",
                "Planks needed", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Wood plank",
                "Hull repaired per plank", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Canvas",
                "Tarp wearing", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Cargo",
                "Enable water damage", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Cargo",
                "Water damage speed", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Cargo",
                "Drying speed", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Cargo",
                "Lantern drying as % covered", "takes effect at once"),
            new ModSettingRule("Tent and Plank", "DogEggz.TentandPlank", "Cargo",
                "Enable fragile cargo", "takes effect at once"),

            // Player Home: a shared home only matches if every machine set it up the same way.
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Setup",
                "EnableTavernClaim", "needs a reload"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Setup",
                "DumpPrefabs", "needs a reload"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Persistence",
                "PersistTavernItems", "takes effect at once"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Radii",
                "ClearRadius", "needs a restart"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Radii",
                "ClearRadiusOverrides", "needs a restart"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Radii",
                "FurnishRadius", "needs a reload"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Claiming",
                "ExcludedTaverns", "needs a restart"),
            new ModSettingRule("Player Home", "com.yourname.playerhome", "Claiming",
                "PriceOverrides", "needs a restart"),

            // RandomEncounters.
            new ModSettingRule("RandomEncounters", "com.raddude.randomencounters", "Encounter Types",
                "Control SeaLifeMod spawns", "needs a restart"),

            // Vittles: the same pot must mean the same bowl everywhere.
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "Skillet and bowls",
                "Stir-fry holds", "takes effect at once"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "Skillet and bowls",
                "Energy a bite", "takes effect at once"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "Skillet and bowls",
                "Sell skillets beside pots", "takes effect on shop load"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "Skillet and bowls",
                "Sell bowls beside mugs", "takes effect on shop load"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "New foods for sale",
                "Sell peas and cabbage beside carrots", "takes effect on shop load"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "New foods for sale",
                "Sell limes beside oranges", "takes effect on shop load"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "New foods for sale",
                "Sell sea biscuits beside bread", "takes effect on shop load"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "New foods for sale",
                "Sell the baking sheet, beef, casks, jars and coops", "takes effect on shop load"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "Keeping",
                "Fruit crates open dried", "takes effect on crate unseal"),
            new ModSettingRule("Vittles", "com.dixiecapt.sailwind.vittles", "Shop spots (for building the mod)",
                "Marked shop spots", "takes effect on shop load"),

            // Clothesline: line length, item spacing, and what hangs on it.
            new ModSettingRule("Dizzy.Clothesline", "com.dizzy.sailwind.clothesline", "Line",
                "Max Length", "takes effect at once"),
            new ModSettingRule("Dizzy.Clothesline", "com.dizzy.sailwind.clothesline", "Hanging",
                "Item Spacing", "takes effect at once"),
            new ModSettingRule("Dizzy.Clothesline", "com.dizzy.sailwind.clothesline", "Hanging",
                "Hangers", "needs a reload"),
            new ModSettingRule("Dizzy.Clothesline", "com.dizzy.sailwind.clothesline", "Hanging",
                "Plants", "needs a reload"),
        };

        // GUIDs of mods this file treats specially.
        internal const string ShipShuffleGuid = "com.skeptic043.sailwind.shipshuffle";
        /// <summary>
        /// Guids are matched case-insensitively through Same; this one makes BuildFolder drop that
        /// mod's generated world exports from its folder.
        /// </summary>
        internal const string ScrambledSeasGuid = "com.nandbrew.scrambledseas";
        /// <summary>
        /// Selects the rows of SimulationSettings that ClimateSettingsProblem checks.
        /// </summary>
        internal const string ClimateGuid = "com.raddude.climate";
        /// <summary>
        /// Besides mapping to a boat package, this guid triggers the extra check in
        /// FixedFolderDifference for a particular loose DLL in the Plugins root.
        /// </summary>
        internal const string ShatteredSeasGuid = "com.TheOriginOfAllEvil.ShatteredSeas";
        internal const string ShatteredSeasSmallGuid = "com.TheOriginOfAllEvil.riverSloop";
        /// <summary>
        /// This guid and the next map to fixed-folder packages in TryFixedFolderPackage.
        /// </summary>
        internal const string BetterPortsGuid = "com.winter.betterports";
        internal const string GaffPackGuid = "com.TheOriginOfAllEvil.S_Topsail1";
        internal const string VittlesGuid = "com.dixiecapt.sailwind.vittles";
        internal const string ClotheslineGuid = "com.dizzy.sailwind.clothesline";

        // The shared world setting's section and key.
        internal const string RegionsSection = "Shared world";
        internal const string RegionsKey = "regions.json";

        /// <summary>
        /// Skipped drops any file whose name, not its path, starts with this prefix in any case.
        /// For example, 'sub/.coop-run' is skipped but 'x.coop-run' is not.
        /// </summary>
        public const string MarkerPrefix = ".coop-";

        /// <summary>
        /// Works out where a plugin's file sits under the game's Plugins folder. Two machines
        /// can report different-cased paths for the same folder, so everything is compared
        /// case-insensitively.
        /// </summary>
        public static bool TryUnit(string pluginsRoot, string location,
            out string folder, out string relative)
        {
            // Both outputs are set before any return, so callers can read them even when the
            // result is false.
            folder = "";
            relative = "";
            // An empty root or location cannot be placed under the folder, so the plugin counts as
            // outside it.
            if (string.IsNullOrEmpty(pluginsRoot) || string.IsNullOrEmpty(location))
            {
                return false;
            }
            // The root is normalised to end in exactly one separator. Without it, a location under
            // a sibling folder such as 'PluginsOld' would pass the prefix test against 'Plugins'.
            string root = Path.GetFullPath(pluginsRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(location);
            // The prefix test ignores case. A location outside the root returns false, and Build
            // then leaves that plugin out.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Produces a relative path with forward slashes. For example, root C:\Game\Plugins and
            // location C:\Game\Plugins\Foo\lib\x.dll give 'Foo/lib/x.dll'.
            string rel = full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            int slash = rel.IndexOf('/');
            // No slash means the file sits loose in the root, so folder stays empty and relative
            // is just the file name.
            if (slash < 0)
            {
                relative = rel;
                return true;
            }
            // Only the first segment becomes the folder and deeper segments stay in relative, so
            // 'Foo/lib/x.dll' gives folder 'Foo' and relative 'lib/x.dll'.
            folder = rel.Substring(0, slash);
            relative = rel.Substring(slash + 1);
            return true;
        }

        /// <summary>
        /// The mod list, as the host sees it: folders in order, each file's SHA-256.
        /// Scrambled Seas' world exports are dropped from its folder - they are regenerated
        /// per save and would differ on every machine.
        /// </summary>
        public static List<ModEntry> Build(string pluginsRoot,
            IEnumerable<LoadedPlugin> plugins, ICollection<string> excludedGuids,
            Action<string> log)
        {
            // Units in ordinal order; a folder is a unit only if one of its plugins is in it.
            SortedDictionary<string, List<LoadedPlugin>> units
                = new SortedDictionary<string, List<LoadedPlugin>>(StringComparer.OrdinalIgnoreCase);
            // Holds the keys of units with at least one excluded plugin. Because this is keyed by
            // unit, one excluded plugin drops every plugin sharing its folder.
            HashSet<string> excludedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LoadedPlugin plugin in plugins)
            {
                string folder;
                string relative;
                // Plugins whose location is not under pluginsRoot never appear in the list at all.
                if (!TryUnit(pluginsRoot, plugin.Location, out folder, out relative))
                {
                    continue;
                }
                // Excluded mods are each player's own business: the whole folder is left out.
                string key = folder.Length > 0 ? folder + "/" : relative;
                // The key on the line above gives folders a trailing '/' and loose files their
                // bare file name. The slash keeps a folder and a loose file with the same name
                // apart, and later chooses BuildFolder over BuildSingle.
                if (Contains(excludedGuids, plugin.Guid))
                {
                    excludedFolders.Add(key);
                }
                List<LoadedPlugin> onUnit;
                // Several plugins loaded from one folder collect into one unit and become one
                // entry.
                if (!units.TryGetValue(key, out onUnit))
                {
                    units[key] = onUnit = new List<LoadedPlugin>();
                }
                onUnit.Add(plugin);
            }

            List<ModEntry> entries = new List<ModEntry>();
            foreach (KeyValuePair<string, List<LoadedPlugin>> pair in units)
            {
                // Excluded units are skipped before the size cap, so they use up none of the 64
                // slots.
                if (excludedFolders.Contains(pair.Key))
                {
                    continue;
                }
                // The list holds at most 64 entries. Units are visited in sorted key order, so the
                // ones dropped are the alphabetically last, and each is logged once.
                if (entries.Count >= 64)
                {
                    if (log != null)
                    {
                        log("mod list is full (" + 64 + "); '" + pair.Key + "' is not listed");
                    }
                    continue;
                }
                try
                {
                    // The export filter turns on when any plugin in the unit has that guid,
                    // whatever the folder is called.
                    ModEntry entry = pair.Key.EndsWith("/")
                        ? BuildFolder(pluginsRoot, pair.Key.TrimEnd('/'),
                            pair.Value.Exists(p => Same(p.Guid, ScrambledSeasGuid)), log)
                        : BuildSingle(pluginsRoot, pair.Key);
                    // A null entry means an unsafe name or, for a loose file, a missing file or
                    // one over 256 MiB; the unit is dropped without a log line.
                    if (entry == null)
                    {
                        continue;
                    }
                    // The host's report for a folder names what it found there, sorted by guid.
                    pair.Value.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
                    // Plugins are sorted by ordinal guid before the cap of 16, so the same set of
                    // plugins always yields the same reported subset. Compare looks up these guids
                    // to find the mod locally.
                    int reported = Math.Min(pair.Value.Count, 16);
                    entry.Plugins = new ModPlugin[reported];
                    for (int p = 0; p < reported; p++)
                    {
                        entry.Plugins[p] = new ModPlugin
                        {
                            Guid = pair.Value[p].Guid,
                            Name = pair.Value[p].Name,
                            Version = pair.Value[p].Version
                        };
                    }
                    // Only entries that passed the file limits get the package check, so an entry
                    // already marked incomplete gets no second message.
                    if (entry.Complete)
                    {
                        // With a null root, FixedFolderProblem skips its occupied-folder test.
                        // Here it only checks that the entry carries the required folder name and
                        // non-empty bundles.
                        string packageProblem = FixedFolderProblem(entry, null);
                        if (packageProblem != null)
                        {
                            // The entry stays in the list, marked incomplete, so friends can still
                            // compare against it.
                            entry.Complete = false;
                            if (log != null)
                            {
                                log("mod '" + entry.DisplayName + "' is listed for comparison only (" + packageProblem + ")");
                            }
                        }
                    }
                    entries.Add(entry);
                }
                catch (Exception e)
                {
                    // One unreadable file hides just its own mod; the rest of the list stays.
                    if (log != null)
                    {
                        // The entry is fully built before Add, so a read or listing failure never
                        // leaves a partial entry in the list.
                        log("mod '" + pair.Key + "' could not be read and is not listed: " + e.Message);
                    }
                }
            }
            // Entries come out in case-insensitive key order, so machines with the same install
            // agree on both order and indexes.
            return entries;
        }

        /// <summary>
        /// A DLL shipped loose in the Plugins root is its own unit.
        /// </summary>
        private static ModEntry BuildSingle(string pluginsRoot, string fileName)
        {
            // The name comes straight from a plugin's location, and a name that
            // ModPathRules.IsSafeName rejects drops the unit.
            if (!ModPathRules.IsSafeName(fileName))
            {
                return null;
            }
            FileInfo file = new FileInfo(Path.Combine(pluginsRoot, fileName));
            // 268435456 bytes is 256 MiB, the same per-file limit BuildFolder uses, and it keeps
            // the int cast of Size below from overflowing.
            if (!file.Exists || file.Length > 268435456L)
            {
                return null;
            }
            // Folder is empty for a loose file. SameDlls reads that as a sign to compare against
            // the loaded plugin's own location.
            ModEntry entry = new ModEntry { Folder = "", Complete = true };
            entry.Files = new ModListFile[]
            {
                new ModListFile { Path = fileName, Size = (int) file.Length, Hash = HashFile(file.FullName) }
            };
            return entry;
        }

        /// <summary>
        /// Lists and hashes every file under one top-level folder. Breaking a limit does not drop
        /// the folder: the entry is marked incomplete and keeps only its DLLs. The method returns
        /// null only for an unsafe folder name; read errors propagate to Build.
        /// </summary>
        private static ModEntry BuildFolder(string pluginsRoot, string folder, bool scrambledSeas, Action<string> log)
        {
            if (!ModPathRules.IsSafeName(folder))
            {
                return null;
            }
            string root = Path.Combine(pluginsRoot, folder);
            // The prefix ends in one separator, so the Substring below yields paths without a
            // leading separator.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            List<string> found = new List<string>();
            List<long> foundSizes = new List<long>();
            string incomplete = null;
            long bytes = 0;
            // The listing is recursive, and its order does not matter because the files are sorted
            // further down.
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetFullPath(file).Substring(prefix.Length)
                    .Replace(Path.DirectorySeparatorChar, '/');
                // PDB files, marker files and, when the unit holds that plugin, its generated
                // .json or .xml exports count toward no limit and are never listed.
                if (Skipped(relative) || (scrambledSeas && IsScrambledSeasExport(file)))
                {
                    continue;
                }
                long length = new FileInfo(file).Length;
                // Only the first problem is kept as the reason, through ??, while later files
                // still count toward the totals.
                if (!ModPathRules.IsSafeRelativePath(relative))
                {
                    incomplete = incomplete ?? "file name '" + relative + "'";
                }
                else if (length > 268435456L)
                {
                    incomplete = incomplete ?? "file '" + relative + "' is too large";
                }
                // Unsafe and oversized files are still recorded here so that the count and byte
                // limits see them; the final loop filters them out.
                found.Add(relative);
                foundSizes.Add(length);
                bytes += length;
            }
            // More than 512 files makes the folder incomplete.
            if (found.Count > 512)
            {
                incomplete = incomplete ?? found.Count + " files";
            }
            // 536870912 bytes is 512 MiB, summed over all counted files.
            if (bytes > 536870912L)
            {
                incomplete = incomplete ?? "total size";
            }
            ModEntry entry = new ModEntry { Folder = folder, Complete = incomplete == null };
            if (incomplete != null && log != null)
            {
                log("mod '" + folder + "' is listed for comparison only (" + incomplete + ")");
            }
            List<ModListFile> included = new List<ModListFile>();
            string[] allFiles = found.ToArray();
            long[] allSizes = foundSizes.ToArray();
            // Names and sizes are sorted together by ordinal name, so every machine lists a
            // folder's files in one order. For example, 'B.dll' comes before 'a.dll'.
            Array.Sort(allFiles, allSizes, StringComparer.Ordinal);
            for (int i = 0; i < allFiles.Length
                && included.Count < 512; i++)
            {
                // An incomplete folder still sends its DLLs, so the roster stays useful.
                if (incomplete != null
                    && (!IsDll(allFiles[i]) || !ModPathRules.IsSafeRelativePath(allFiles[i])
                        || allSizes[i] > 268435456L))
                {
                    // For an incomplete folder, non-DLLs and any unsafe or oversized DLL are
                    // skipped, so no file over 256 MiB is hashed or cast to int. A complete folder
                    // has at most 512 files, so the 512 cap on the loop never trims it.
                    continue;
                }
                // Each listed file is read in full for its hash, and a read failure throws out to
                // Build, which then drops the whole folder.
                included.Add(new ModListFile
                {
                    Path = allFiles[i],
                    Size = (int) allSizes[i],
                    Hash = HashFile(Path.Combine(root, allFiles[i].Replace('/', Path.DirectorySeparatorChar)))
                });
            }
            entry.Files = included.ToArray();
            return entry;
        }

        /// <summary>
        /// Compares a host list with the local Plugins folder. The caller supplies the finished
        /// plugin list so this test can run without the game.
        /// </summary>
        public static List<ModDiff> Compare(IList<ModEntry> hostMods,
            string pluginsRoot, IEnumerable<LoadedPlugin> localPlugins)
        {
            // Guids are looked up case-insensitively, and if a guid is loaded twice the last
            // plugin wins. Plugins without a guid can match no host entry.
            Dictionary<string, LoadedPlugin> byGuid = new Dictionary<string, LoadedPlugin>(StringComparer.OrdinalIgnoreCase);
            foreach (LoadedPlugin plugin in localPlugins)
            {
                if (!string.IsNullOrEmpty(plugin.Guid))
                {
                    byGuid[plugin.Guid] = plugin;
                }
            }

            List<ModDiff> diffs = new List<ModDiff>();
            for (int i = 0; i < hostMods.Count; i++)
            {
                ModEntry hostMod = hostMods[i];
                // Kind starts as Same and is only ever downgraded, and an empty Detail means no
                // difference has been found yet.
                ModDiff diff = new ModDiff { Index = i, Entry = hostMod, Kind = ModDiffKind.Same };
                // sample is the first host plugin, in the host's guid order, that is loaded here.
                // SameDlls uses it to find this machine's copy of the mod.
                LoadedPlugin sample = null;
                int present = 0;
                foreach (ModPlugin hostPlugin in hostMod.Plugins)
                {
                    LoadedPlugin local;
                    if (!byGuid.TryGetValue(hostPlugin.Guid, out local))
                    {
                        continue;
                    }
                    present++;
                    sample = sample ?? local;
                    // Versions compare ordinally and case-sensitively, and only the first mismatch
                    // is kept. For example, host 1.2.0 against local 1.2.1 gives 'host 1.2.0, you
                    // 1.2.1'.
                    if (!string.Equals(local.Version, hostPlugin.Version, StringComparison.Ordinal)
                        && diff.Detail.Length == 0)
                    {
                        diff.Detail = "host " + hostPlugin.Version + ", you " + local.Version;
                    }
                }
                // The first case that applies decides Kind, in this order: nothing loaded, a
                // version mismatch, only partly loaded, then the package and file checks.
                if (present == 0)
                {
                    diff.Kind = ModDiffKind.Missing;
                }
                else if (diff.Detail.Length > 0)
                {
                    diff.Kind = ModDiffKind.Different;
                }
                else if (present < hostMod.Plugins.Length)
                {
                    // Some of the host's plugins for this mod are not loaded here.
                    diff.Kind = ModDiffKind.Different;
                    // Reached when at least one host plugin is loaded, none differs in version,
                    // and fewer than all of them are present.
                    diff.Detail = "some of its plugins are not loaded here";
                }
                else
                {
                    // Reached only when every host plugin is loaded at the host's version. A
                    // package problem wins; if there is none, the DLL hashes decide, and a rebuilt
                    // DLL with an unchanged version gives 'same version, different build'.
                    diff.Detail = FixedFolderDifference(hostMod, pluginsRoot)
                        ?? (SameDlls(hostMod, pluginsRoot, sample) ? "" : "same version, different build");
                    if (diff.Detail.Length > 0)
                    {
                        diff.Kind = ModDiffKind.Different;
                    }
                }
                // There is one diff per host entry, and Index matches the entry's position in the
                // host's list.
                diffs.Add(diff);
            }
            return diffs;
        }

        /// <summary>The names of local plugins that are not part of the host's list.</summary>
        public static List<string> LocalOnly(IList<ModEntry> hostMods,
            IEnumerable<LoadedPlugin> localPlugins, ICollection<string> excludedGuids)
        {
            // Collects every guid the host reported, across all of its entries.
            HashSet<string> included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModEntry entry in hostMods)
            {
                foreach (ModPlugin plugin in entry.Plugins)
                {
                    included.Add(plugin.Guid);
                }
            }
            List<string> extra = new List<string>();
            foreach (LoadedPlugin plugin in localPlugins)
            {
                // Excluded guids never show here, just as Build leaves them off the host's list.
                if (!included.Contains(plugin.Guid) && !Contains(excludedGuids, plugin.Guid))
                {
                    // A plugin with no name is shown by its guid.
                    extra.Add(string.IsNullOrEmpty(plugin.Name) ? plugin.Guid : plugin.Name);
                }
            }
            // Sorted case-insensitively for display; duplicate names are kept.
            extra.Sort(StringComparer.OrdinalIgnoreCase);
            return extra;
        }

        /// <summary>
        /// False when a DLL in the host's list is missing here, differs in size or hash, or
        /// could not be read. Every DLL in the host's list is checked against this friend's
        /// own copy.
        /// </summary>
        private static bool SameDlls(ModEntry entry, string pluginsRoot, LoadedPlugin anchor)
        {
            string folder;
            string relative;
            // With no loaded plugin, or one outside the Plugins folder, there is nothing to
            // compare against, so the check passes.
            if (anchor == null || !TryUnit(pluginsRoot, anchor.Location, out folder, out relative))
            {
                return true;
            }
            // The loaded plugin's own file name, used to pick one of the host's DLLs when no
            // folder path resolves.
            string anchorName = Path.GetFileName(anchor.Location);
            foreach (ModListFile file in entry.Files)
            {
                // Only DLLs are compared here; bundles and other assets are left to
                // FixedFolderDifference.
                if (!IsDll(file.Path))
                {
                    continue;
                }
                try
                {
                    string local = null;
                    // Both sides must be folder mods. The host's relative path is resolved under
                    // the local folder holding the anchor, whose name may differ from the host's
                    // folder.
                    if (folder.Length > 0 && !string.IsNullOrEmpty(entry.Folder))
                    {
                        local = ModPathRules.Resolve(Path.Combine(pluginsRoot, folder), file.Path);
                        if (!File.Exists(local))
                        {
                            local = null;
                        }
                    }
                    if (local == null)
                    {
                        // A loose DLL has no folder; one DLL named like the plugin that will be
                        // compared stands for it.
                        if (string.IsNullOrEmpty(entry.Folder)
                            || string.Equals(Path.GetFileName(file.Path.Replace('/', Path.DirectorySeparatorChar)),
                                anchorName, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, with host file 'lib/Foo.dll' and the plugin loaded from
                            // Plugins/Bar/Foo.dll, a missing Bar/lib/Foo.dll falls back through
                            // the name match to Plugins/Bar/Foo.dll.
                            local = anchor.Location;
                        }
                    }
                    // No matching local file, or a size that differs, fails at once without
                    // hashing.
                    if (local == null || !File.Exists(local) || new FileInfo(local).Length != file.Size)
                    {
                        return false;
                    }
                    if (!Equal(HashFile(local), file.Hash))
                    {
                        return false;
                    }
                }
                catch
                {
                    // Any path or read error counts as a different build rather than an exception
                    // for Compare.
                    return false;
                }
            }
            // The result is also true for an entry that lists no DLLs.
            return true;
        }

        // Some mods load their asset bundles from a fixed folder. These folder packages are
        // verified as a unit: a DLL with a matching version is not enough.
        private static string FixedFolderDifference(ModEntry entry, string pluginsRoot)
        {
            // Checks only plugins that map to a fixed-folder package and returns a message for the
            // first problem found, or null. An entry with no such plugin passes on to SameDlls.
            foreach (ModPlugin plugin in entry.Plugins)
            {
                string folder;
                string[] bundles;
                if (!TryFixedFolderPackage(plugin.Guid, out folder, out bundles))
                {
                    continue;
                }
                string boat;
                string boatBundle;
                bool boatPackage = TryBoatPackage(plugin.Guid, out boat, out boatBundle);
                string noun = boatPackage ? "boat bundle" : "asset bundle";
                // Checks for the named DLL loose in this machine's Plugins root, before any folder
                // or bundle test.
                if (Same(plugin.Guid, ShatteredSeasGuid)
                    && File.Exists(Path.Combine(pluginsRoot, "ClipperSaveCleaner.dll")))
                {
                    return "ClipperSaveCleaner.dll prevents the Veil Piercer from spawning here";
                }
                // Folder names compare case-insensitively, and the host's entry must sit in
                // exactly the folder the package expects.
                if (!Same(entry.Folder, folder))
                {
                    return "the host " + (boatPackage ? "boat " : "") + "package requires folder " + folder;
                }
                foreach (string bundle in bundles)
                {
                    // Each bundle sits at the top level of the fixed folder, so it matches host
                    // file paths that have no subfolder.
                    string local = Path.Combine(pluginsRoot, folder, bundle);
                    try
                    {
                        FileInfo localInfo = new FileInfo(local);
                        // A zero-length bundle counts as missing.
                        if (!localInfo.Exists || localInfo.Length == 0)
                        {
                            return "missing " + noun + " here: " + folder + "/" + bundle;
                        }
                        // Looks the bundle up in the host's file list by relative path, ignoring
                        // case.
                        ModListFile hostBundle = Array.Find(entry.Files,
                            file => Same(file.Path, bundle));
                        if (hostBundle == null || hostBundle.Size == 0)
                        {
                            return "missing " + noun + " on host: " + folder + "/" + bundle;
                        }
                        // Size is compared first, then the SHA-256; either one differing reports
                        // the bundle by name.
                        if (localInfo.Length != hostBundle.Size
                            || !Equal(HashFile(local), hostBundle.Hash))
                        {
                            return "different " + noun + ": " + bundle;
                        }
                    }
                    catch (Exception)
                    {
                        // A read error on a local bundle ends the check with a message instead of
                        // throwing to Compare.
                        return "cannot read " + noun + " here: " + folder + "/" + bundle;
                    }
                }
            }
            return null;
        }

        // The folder a boat mod expects under Plugins, and the bundle it loads from there.
        internal static bool TryBoatPackage(string guid,
            out string folder, out string bundle)
        {
            if (Same(guid, ShatteredSeasGuid))
            {
                folder = "ShatteredSeasExpansion";
                bundle = "Veil Piercer";
                return true;
            }
            if (Same(guid, ShatteredSeasSmallGuid))
            {
                folder = "Shattered Seas Small";
                bundle = "shroud small";
                return true;
            }
            // Both outputs are assigned on every path and are null when the guid is not a boat
            // package.
            folder = bundle = null;
            return false;
        }

        /// <summary>
        /// Boat packages are tried first and become one-bundle packages; the other guids map to
        /// their folder and bundle list, and unknown guids return false with null outputs.
        /// </summary>
        internal static bool TryFixedFolderPackage(string guid, out string folder, out string[] bundles)
        {
            string boatBundle;
            if (TryBoatPackage(guid, out folder, out boatBundle))
            {
                bundles = new[] { boatBundle };
                return true;
            }
            if (Same(guid, BetterPortsGuid))
            {
                folder = "Better Ports";
                bundles = new[] { "betterports", "betterportsscenery" };
                return true;
            }
            if (Same(guid, GaffPackGuid))
            {
                folder = "Crystal Isles Sail Pack";
                bundles = new[] { "s_topsail_gaff_135" };
                return true;
            }
            folder = null;
            bundles = null;
            return false;
        }

        /// <summary>
        /// Checks that an entry carries its package intact: the right folder name, and every bundle
        /// present with a non-zero size. When a root is given, anything already at that folder path
        /// here is also reported. Returns the first problem, or null.
        /// </summary>
        internal static string FixedFolderProblem(ModEntry entry, string pluginsRoot)
        {
            foreach (ModPlugin plugin in entry.Plugins)
            {
                string folder;
                string[] bundles;
                if (!TryFixedFolderPackage(plugin.Guid, out folder, out bundles))
                {
                    continue;
                }
                string boat;
                string boatBundle;
                bool boatPackage = TryBoatPackage(plugin.Guid, out boat, out boatBundle);
                // Fails when the folder name differs or when any bundle for the guid lacks a
                // non-empty file entry at the folder's top level.
                if (!Same(entry.Folder, folder)
                    || !Array.TrueForAll(bundles, bundle => Array.Exists(entry.Files,
                           file => Same(file.Path, bundle) && file.Size > 0)))
                {
                    return "the " + (boatPackage ? "boat " : "") + "package must include " + folder + "/"
                        + string.Join(", ", bundles);
                }
                if (pluginsRoot != null)
                {
                    string owner = Path.Combine(pluginsRoot, folder);
                    // Any directory or file at that path counts as occupied, whatever it contains.
                    if (Directory.Exists(owner) || File.Exists(owner))
                    {
                        return "the required folder '" + folder + "' is occupied; install this "
                            + (boatPackage ? "boat mod" : "package")
                            + " manually";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches .json or .xml files named scramble_* or islandCoords or islandCoords_prev,
        /// ignoring case, at any depth. For example, 'out/Scramble_wind.JSON' matches.
        /// </summary>
        private static bool IsScrambledSeasExport(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            return (Same(extension, ".json") || Same(extension, ".xml")) && (name.StartsWith("scramble_",
                StringComparison.OrdinalIgnoreCase) || Same(name, "islandCoords") || Same(name, "islandCoords_prev"));
        }

        /// <summary>SHA-256 of one file.</summary>
        public static byte[] HashFile(string path)
        {
            // Reads the whole file through a read-only stream that lets other readers share it;
            // open or read errors throw to the caller. The digest is 32 bytes.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return sha.ComputeHash(stream);
            }
        }

        public static bool Equal(byte[] a, byte[] b)
        {
            // A null on either side, including two nulls, is unequal, so a missing hash never
            // matches anything.
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The first four bytes of a file's hash, as hex, for log lines.</summary>
        public static string ShortHash(byte[] hash)
        {
            // Fewer than four bytes gives an empty string rather than a partial prefix.
            if (hash == null || hash.Length < 4)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder(8);
            for (int i = 0; i < 4; i++)
            {
                // Each byte becomes two lower-case hex digits, so bytes 01 AB 00 10 give
                // '01ab0010'.
                builder.Append(hash[i].ToString("x2"));
            }
            return builder.ToString();
        }

        public static bool IsDll(string path)
        {
            // The suffix test ignores case, so 'Mod.DLL' counts, and null is not a DLL.
            return path != null && path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Host values that differ from what this machine is using.</summary>
        public static List<ModSettingDiff> CompareSettings(IEnumerable<ModSetting> host,
            IEnumerable<ModSetting> local)
        {
            List<ModSettingDiff> diffs = new List<ModSettingDiff>();
            // A missing list on either side yields no differences rather than an error.
            if (host == null || local == null)
            {
                return diffs;
            }
            // Each host setting is compared with the first local one of the same guid,
            // section and key.
            List<ModSetting> remaining = new List<ModSetting>(local);
            foreach (ModSetting theirs in host)
            {
                if (theirs == null)
                {
                    continue;
                }
                // Settings with no row in SimulationSettings are ignored, whatever their values.
                ModSettingRule rule = FindRule(theirs.Guid, theirs.Section, theirs.Key);
                if (rule == null)
                {
                    continue;
                }
                // Nothing is ever removed from the copy, so a repeated host setting compares
                // against the same first local match each time.
                ModSetting mine = remaining.Find(s => s != null
                    && Same(s.Guid, theirs.Guid) && Same(s.Section, theirs.Section) && Same(s.Key, theirs.Key));
                // A host setting absent locally gives no diff. Values compare case-insensitively
                // with null treated as empty, so 'True' matches 'true', and nulls appear as empty
                // strings in the diff.
                if (mine != null && !Same(mine.Value, theirs.Value))
                {
                    diffs.Add(new ModSettingDiff { Rule = rule, Host = theirs.Value ?? "", Local = mine.Value ?? "" });
                }
            }
            return diffs;
        }

        public static string DescribeSetting(ModSettingDiff diff)
        {
            // Produces one line, for example: Climate: "Wind Stability" host 0.5, you 0.8 [Wind
            // Settings], takes effect at once.
            return diff.Rule.Mod + ": \"" + diff.Rule.Key + "\" host " + diff.Host
                + ", you " + diff.Local
                + " [" + diff.Rule.Section + "], " + diff.Rule.Note;
        }

        public static ModSettingRule FindRule(string guid, string section, string key)
        {
            // Scans the table in order, compares guid, section and key case-insensitively, and
            // returns the first match.
            foreach (ModSettingRule rule in SimulationSettings)
            {
                if (Same(rule.Guid, guid) && Same(rule.Section, section) && Same(rule.Key, key))
                {
                    return rule;
                }
            }
            return null;
        }

        internal static string SettingValue(IEnumerable<ModSetting> settings,
            string guid, string section, string key)
        {
            // Returns the first match's value, or null when nothing matches; a match whose value
            // is null also gives null. settings must not be null, since foreach needs a sequence.
            foreach (ModSetting setting in settings)
            {
                if (setting != null && Same(setting.Guid, guid)
                    && Same(setting.Section, section) && Same(setting.Key, key))
                {
                    return setting.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The first Climate setting that could not be read on both machines or differs from
        /// the host's, as a message; null when they all match.
        /// </summary>
        internal static string ClimateSettingsProblem(IEnumerable<ModSetting> host,
            IEnumerable<ModSetting> local)
        {
            // Walks the Climate rows in table order and stops at the first problem, so only one
            // message is returned per call.
            foreach (ModSettingRule rule in SimulationSettings)
            {
                if (!Same(rule.Guid, ClimateGuid))
                {
                    continue;
                }
                string theirs = SettingValue(host, rule.Guid, rule.Section, rule.Key);
                string mine = SettingValue(local, rule.Guid, rule.Section, rule.Key);
                string label = "Climate [" + rule.Section + "] " + rule.Key;
                // A value missing on either machine is reported as unreadable before any
                // comparison is made.
                if (theirs == null || mine == null)
                {
                    return "Could not read " + label + " on both machines. Check the installed Climate version.";
                }
                // Values compare case-insensitively, so a difference in case alone is not
                // reported.
                if (!Same(theirs, mine))
                {
                    return label + " must match the host (" + theirs + "). Update your Climate config and restart.";
                }
            }
            return null;
        }

        private static bool Same(string a, string b)
        {
            // Equality is ordinal, ignores case and treats null as empty, so Same(null, "") is
            // true; guids, paths and setting values throughout use it.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a file under a mod folder is left out of the list. Scheduler markers belong
        /// to whichever machines have run the installer; debug symbols are per-build.
        /// </summary>
        private static bool Skipped(string relative)
        {
            // Takes the name after the last '/' or '\'. With no separator, LastIndexOfAny returns
            // -1, so the whole path is the name.
            string name = relative.Substring(relative.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            // The .pdb test runs on the whole path, while the marker test looks at the name only.
            return relative.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(MarkerPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(ICollection<string> guids, string guid)
        {
            // A null collection or a null guid means not contained, so a plugin without a guid is
            // never treated as excluded.
            if (guids == null || guid == null)
            {
                return false;
            }
            foreach (string g in guids)
            {
                // Linear scan with a case-insensitive match, so guid case in the exclusion list
                // does not matter.
                if (string.Equals(g, guid, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
