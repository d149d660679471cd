using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>What a joining guest learns from comparing the host's mod list with its own.</summary>
    public sealed class ModCheckResult
    {
        public bool Differs;

        /// <summary>One line per difference, for the player; empty when nothing differs.</summary>
        public string Text = "";

        /// <summary>
        /// False when a difference would break the shared world outright, so the guest is not
        /// offered to join anyway. Every other difference is the player's call.
        /// </summary>
        public bool CanJoinAnyway = true;
    }

    /// <summary>
    /// The join flow's side of the mod list: the host makes its ModListMsg, the guest compares it
    /// with what it has loaded. The rules themselves are ModCatalog's.
    /// </summary>
    public static class ModCheck
    {
        /// <summary>The plug-ins BepInEx loaded on this machine.</summary>
        public static List<LoadedPlugin> LoadedPlugins()
        {
            List<LoadedPlugin> plugins = new List<LoadedPlugin>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Metadata == null)
                {
                    continue;
                }
                plugins.Add(new LoadedPlugin
                {
                    Guid = info.Metadata.GUID ?? "",
                    Name = info.Metadata.Name ?? "",
                    Version = info.Metadata.Version == null ? "" : info.Metadata.Version.ToString(),
                    Location = info.Location ?? ""
                });
            }
            return plugins;
        }

        /// <summary>The host's list from this game's Plugins and config folders.</summary>
        public static ModListMsg HostList(Action<string> log)
        {
            ModListMsg list = HostList(Paths.PluginPath, Paths.ConfigPath, LoadedPlugins(), null, log);
            // Ship Shuffle's setting takes effect on world load: the host's value is the one its
            // world was loaded or started with, whatever the file has said since.
            bool? shuffle = ShipShuffleCompat.HostEnabled;
            foreach (ModSetting setting in list.Settings)
            {
                if (shuffle.HasValue && Same(setting.Guid, ModCatalog.ShipShuffleGuid)
                    && Same(setting.Section, ShipShuffleCompat.Section) && Same(setting.Key, ShipShuffleCompat.Key))
                {
                    setting.Value = shuffle.Value ? "true" : "false";
                }
            }
            // Scrambled Seas' regions are its regions.json, not a config value: the host's are those
            // its world was scrambled with, else the file's.
            string regions = ScrambledSeasCompat.WorldRegionFingerprint ?? ScrambledSeasCompat.ReadRegionFingerprint();
            if (regions != null)
            {
                List<ModSetting> settings = new List<ModSetting>(list.Settings);
                settings.Add(new ModSetting { Guid = ModCatalog.ScrambledSeasGuid, Section = ModCatalog.RegionsSection, Key = ModCatalog.RegionsKey, Value = regions });
                list.Settings = settings.ToArray();
            }
            return list;
        }

        /// <summary>
        /// The host's list: every unit under pluginsRoot (ModCatalog.Build) and its values of the
        /// ruled settings of the loaded mods.
        /// </summary>
        public static ModListMsg HostList(string pluginsRoot, string configRoot,
            IEnumerable<LoadedPlugin> plugins, ICollection<string> excludedGuids, Action<string> log)
        {
            List<LoadedPlugin> loaded = new List<LoadedPlugin>(plugins);
            return new ModListMsg
            {
                Mods = ModCatalog.Build(pluginsRoot, loaded, excludedGuids, log).ToArray(),
                Settings = ReadSettings(configRoot, loaded).ToArray()
            };
        }

        /// <summary>Compares the host's list with this game's Plugins and config folders.</summary>
        public static ModCheckResult Compare(ModListMsg host)
        {
            ModCheckResult result = Compare(host, Paths.PluginPath, Paths.ConfigPath, LoadedPlugins(), null);
            // Other Scrambled Seas regions would put the host's islands elsewhere here, so they
            // block joining.
            string theirs = ModCatalog.SettingValue(host.Settings, ModCatalog.ScrambledSeasGuid, ModCatalog.RegionsSection, ModCatalog.RegionsKey);
            string mine = ScrambledSeasCompat.ReadRegionFingerprint();
            if (theirs != null && mine != null && !Same(theirs, mine))
            {
                result.Text += (result.Differs ? "\n" : "") + "Scrambled Seas: your regions.json differs from the host's, which would move its islands elsewhere";
                result.Differs = true;
                result.CanJoinAnyway = false;
            }
            return result;
        }

        /// <summary>
        /// Compares the host's list with the local plug-ins: mods missing here or different, mods
        /// only this machine has, and ruled settings with other values. Only a Climate setting
        /// that does not match blocks joining: Climate's weather is simulated on the host and
        /// replayed here, and with other settings the two would not describe the same winds.
        /// </summary>
        public static ModCheckResult Compare(ModListMsg host, string pluginsRoot, string configRoot,
            IEnumerable<LoadedPlugin> localPlugins, ICollection<string> excludedGuids)
        {
            List<LoadedPlugin> local = new List<LoadedPlugin>(localPlugins);
            List<ModSetting> localSettings = ReadSettings(configRoot, local);
            List<string> lines = new List<string>();
            ModCheckResult result = new ModCheckResult();

            // The Climate rule reads a setting missing on either side as a problem, so it only
            // applies when both run Climate; without it on one side the mod itself is the
            // difference and is listed below.
            if (HostHas(host, ModCatalog.ClimateGuid) && local.Exists(p => Same(p.Guid, ModCatalog.ClimateGuid)))
            {
                string climate = ModCatalog.ClimateSettingsProblem(host.Settings, localSettings);
                if (climate != null)
                {
                    lines.Add(climate);
                    result.CanJoinAnyway = false;
                }
            }
            foreach (ModDiff diff in ModCatalog.Compare(host.Mods, pluginsRoot, local))
            {
                if (diff.Kind == ModDiffKind.Missing)
                {
                    lines.Add(diff.Entry.DisplayName + ": missing here" + HostPlugins(diff.Entry));
                }
                else if (diff.Kind == ModDiffKind.Different)
                {
                    lines.Add(diff.Entry.DisplayName + ": " + diff.Detail);
                }
            }
            foreach (string name in ModCatalog.LocalOnly(host.Mods, local, excludedGuids))
            {
                lines.Add(name + ": only you have it");
            }
            foreach (ModSettingDiff setting in ModCatalog.CompareSettings(host.Settings, localSettings))
            {
                lines.Add(ModCatalog.DescribeSetting(setting));
            }
            result.Differs = lines.Count > 0;
            result.Text = string.Join("\n", lines);
            return result;
        }

        /// <summary>
        /// This machine's values of the SimulationSettings rows of the loaded mods, read from each
        /// mod's config file. The file rather than the live ConfigFile: BepInEx writes it on every
        /// bind and change, and it also holds entries the mod has not bound yet. A row missing
        /// from the file is left out, which the Climate rule reports as unreadable.
        /// </summary>
        public static List<ModSetting> ReadSettings(string configRoot, IEnumerable<LoadedPlugin> plugins)
        {
            List<ModSetting> settings = new List<ModSetting>();
            if (string.IsNullOrEmpty(configRoot))
            {
                return settings;
            }
            List<LoadedPlugin> loaded = new List<LoadedPlugin>(plugins);
            // One read per mod, though the table has many rows for some.
            Dictionary<string, Dictionary<string, string>> files
                = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (ModSettingRule rule in ModCatalog.SimulationSettings)
            {
                if (!loaded.Exists(p => Same(p.Guid, rule.Guid)))
                {
                    continue;
                }
                Dictionary<string, string> values;
                if (!files.TryGetValue(rule.Guid, out values))
                {
                    // BaseUnityPlugin's Config is "<config>/<GUID>.cfg".
                    files[rule.Guid] = values = ReadConfig(Path.Combine(configRoot, rule.Guid + ".cfg"));
                }
                string value;
                if (values.TryGetValue(rule.Section + "\n" + rule.Key, out value))
                {
                    settings.Add(new ModSetting { Guid = rule.Guid, Section = rule.Section, Key = rule.Key, Value = value });
                }
            }
            return settings;
        }

        /// <summary>
        /// A BepInEx config file's "Key = Value" lines under their "[Section]", keyed by section
        /// and key ignoring case as the rules match them. An unreadable file gives no values.
        /// </summary>
        private static Dictionary<string, string> ReadConfig(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines;
            try
            {
                if (!File.Exists(path))
                {
                    return values;
                }
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return values;
            }
            catch (UnauthorizedAccessException)
            {
                return values;
            }
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string key = section + "\n" + line.Substring(0, equals).Trim();
                // The first line wins, as ModCatalog.SettingValue takes the first match.
                if (!values.ContainsKey(key))
                {
                    values[key] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }

        /// <summary>" (host has Name 1.0, ...)", so the player knows what to install.</summary>
        private static string HostPlugins(ModEntry entry)
        {
            if (entry.Plugins.Length == 0)
            {
                return "";
            }
            StringBuilder text = new StringBuilder(" (host has ");
            for (int i = 0; i < entry.Plugins.Length; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }
                ModPlugin plugin = entry.Plugins[i];
                text.Append(string.IsNullOrEmpty(plugin.Name) ? plugin.Guid : plugin.Name).Append(' ').Append(plugin.Version);
            }
            return text.Append(')').ToString();
        }

        private static bool HostHas(ModListMsg host, string guid)
        {
            foreach (ModEntry entry in host.Mods)
            {
                foreach (ModPlugin plugin in entry.Plugins)
                {
                    if (Same(plugin.Guid, guid))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
