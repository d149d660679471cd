using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Host→joining client: the host's mod list (ModCatalog.Build) and its values of the settings
    /// the guest must match (ModCatalog.SimulationSettings), for the guest to compare with its own.
    /// </summary>
    public sealed class ModListMsg : INetMessage
    {
        /// <summary>
        /// The limits are ModCatalog's own (64 entries, 16 plug-ins and 512 files per entry), so
        /// a list Build made always goes through; settings have room for the whole rule table.
        /// The same limits apply on write and read.
        /// </summary>
        public const int MaxMods = 64;
        public const int MaxPlugins = 16;
        public const int MaxFiles = 512;
        public const int MaxSettings = 256;
        /// <summary>A SHA-256 is 32 bytes; the cap leaves room without letting a hash carry bulk data.</summary>
        public const int MaxHashBytes = 64;

        public ModEntry[] Mods = Array.Empty<ModEntry>();
        public ModSetting[] Settings = Array.Empty<ModSetting>();

        public MsgType Type => MsgType.ModList;

        public void Serialize(NetDataWriter w)
        {
            PutCount(w, Mods.Length, MaxMods, "mods");
            foreach (ModEntry mod in Mods)
            {
                w.Put(mod.Folder ?? "");
                w.Put(mod.Complete);
                PutCount(w, mod.Plugins.Length, MaxPlugins, "plug-ins in a mod");
                foreach (ModPlugin plugin in mod.Plugins)
                {
                    w.Put(plugin.Guid ?? "");
                    w.Put(plugin.Name ?? "");
                    w.Put(plugin.Version ?? "");
                }
                PutCount(w, mod.Files.Length, MaxFiles, "files in a mod");
                foreach (ModListFile file in mod.Files)
                {
                    w.Put(file.Path ?? "");
                    w.Put(file.Size);
                    byte[] hash = file.Hash ?? Array.Empty<byte>();
                    if (hash.Length > MaxHashBytes)
                    {
                        throw new InvalidDataException("mod file hash is too long");
                    }
                    w.PutBytesWithLength(hash);
                }
            }
            PutCount(w, Settings.Length, MaxSettings, "mod settings");
            foreach (ModSetting setting in Settings)
            {
                w.Put(setting.Guid ?? "");
                w.Put(setting.Section ?? "");
                w.Put(setting.Key ?? "");
                w.Put(setting.Value ?? "");
            }
        }

        public void Deserialize(NetDataReader r)
        {
            // Each entry is at least its empty folder (2), Complete (1) and two counts (2 + 2).
            int mods = Count(r, MaxMods, 7, "mods");
            Mods = new ModEntry[mods];
            for (int m = 0; m < mods; m++)
            {
                ModEntry mod = new ModEntry { Folder = r.GetString(), Complete = r.GetBool() };
                // A plug-in is three strings of at least 2 bytes each.
                int plugins = Count(r, MaxPlugins, 6, "plug-ins in a mod");
                mod.Plugins = new ModPlugin[plugins];
                for (int p = 0; p < plugins; p++)
                {
                    mod.Plugins[p] = new ModPlugin { Guid = r.GetString(), Name = r.GetString(), Version = r.GetString() };
                }
                // A file is a path (2), its size (4) and the hash's length (2).
                int files = Count(r, MaxFiles, 8, "files in a mod");
                mod.Files = new ModListFile[files];
                for (int f = 0; f < files; f++)
                {
                    ModListFile file = new ModListFile { Path = r.GetString(), Size = r.GetInt() };
                    if (r.AvailableBytes < 2)
                    {
                        throw new InvalidDataException("truncated mod file hash length");
                    }
                    int length = r.GetUShort();
                    if (length > MaxHashBytes || length > r.AvailableBytes)
                    {
                        throw new InvalidDataException("invalid mod file hash length");
                    }
                    file.Hash = length == 0 ? Array.Empty<byte>() : new byte[length];
                    if (length > 0)
                    {
                        r.GetBytes(file.Hash, length);
                    }
                    mod.Files[f] = file;
                }
                Mods[m] = mod;
            }
            // A setting is four strings of at least 2 bytes each.
            int settings = Count(r, MaxSettings, 8, "mod settings");
            Settings = new ModSetting[settings];
            for (int s = 0; s < settings; s++)
            {
                Settings[s] = new ModSetting
                {
                    Guid = r.GetString(),
                    Section = r.GetString(),
                    Key = r.GetString(),
                    Value = r.GetString()
                };
            }
        }

        private static void PutCount(NetDataWriter w, int count, int max, string what)
        {
            // Too long a list throws rather than being cut: a shortened list would read as mods
            // the host does not have.
            if (count > max)
            {
                throw new InvalidDataException("too many " + what);
            }
            w.Put((ushort)count);
        }

        private static int Count(NetDataReader r, int max, int minimumBytes, string what)
        {
            if (r.AvailableBytes < 2)
            {
                throw new InvalidDataException("truncated count of " + what);
            }
            // Refuses counts the remaining bytes cannot hold before anything is allocated.
            int count = r.GetUShort();
            if (count > max || count > r.AvailableBytes / minimumBytes)
            {
                throw new InvalidDataException("invalid count of " + what);
            }
            return count;
        }
    }
}
