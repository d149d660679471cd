/*
 * Keeps a capped list of previously joined hosts, at most five pinned and five recent, and saves
 * it as one text line per host. Load reads the file through AtomicSaveFile with ReadEntries,
 * merges duplicate lines, then trims and sorts. RecordSuccess, TogglePin and Remove change
 * _entries, clear the cached snapshot and save through WriteEntries when given a path.
 * RecordSuccess and TogglePin also call TrimAndSort. Snapshot hands out one cached array until the
 * next change. Host names are escaped so that '|' and line breaks cannot split a stored line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SailwindCoop.Sync;

namespace SailwindCoop.Runtime
{
    // One bookmark row. Stored as plain fields (not the click-closure entry) so the list can
    // persist and be compared across sessions without dragging UI delegates along.
    internal sealed class SavedHostEntry
    {
        /// <summary>
        /// Steam entries always carry Port 0, because RecordSuccess and TryParseLine both force it,
        /// so Matches can ignore the port for Steam.
        /// </summary>
        public JoinTransport Transport;
        public string Address = "";
        public int Port;
        public string HostName = "";
        public bool Pinned;
        public long LastUsedUnix;

        /// <summary>
        /// A non-blank name wins and is trimmed, with either "(Steam)" or the formatted endpoint in
        /// parentheses after it. With no name, a Steam entry reads "Steam " plus its address and a
        /// LAN entry shows only the formatted endpoint.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(HostName))
                {
                    var label = HostName.Trim();
                    return Transport == JoinTransport.Steam
                        ? label + " (Steam)"
                        : label + " (" + JoinPreferences.FormatEndpoint(Address, Port) + ")";
                }
                return Transport == JoinTransport.Steam
                    ? "Steam " + Address
                    : JoinPreferences.FormatEndpoint(Address, Port);
            }
        }

        public string ShortEndpoint => Transport == JoinTransport.Steam
            ? Address
            : JoinPreferences.FormatEndpoint(Address, Port);

        public JoinTarget ToTarget(string playerName) =>
            new JoinTarget(Transport, Address, Port, playerName, HostName);

        /// <summary>
        /// Steam entries match on transport and address alone. Address comparison ignores case, and
        /// a null argument is compared as "". The argument is not trimmed here: FindEntry trims it,
        /// but Remove passes it through unchanged.
        /// </summary>
        public bool Matches(JoinTransport transport, string address, int port) =>
            Transport == transport
            && (transport == JoinTransport.Steam || Port == port)
            && string.Equals(Address, address ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pinned (max 5) + recent (max 5) server bookmarks used by the Join Game UI.
    ///
    /// Mutations (RecordSuccess / TogglePin / Remove) save the file synchronously when a save
    /// path is given. Pure reads (Load / Snapshot) never write back.
    ///
    /// Not thread-safe.
    /// </summary>
    internal sealed class HostBookmarks
    {
        public const int MaxPinned = 5;
        public const int MaxRecent = 5;

        // Text container version 'v1'. Writers emit it on every line and readers reject anything else.
        private const string LineVersion = "v1";

        /// <summary>
        /// Optional sink, used only to report a failed save.
        /// </summary>
        private readonly Action<string> _log;
        private readonly List<SavedHostEntry> _entries = new List<SavedHostEntry>();
        /// <summary>
        /// Null means stale. Every mutation clears it, and Snapshot rebuilds it from _entries on
        /// the next call.
        /// </summary>
        private SavedHostEntry[] _snapshot;

        public HostBookmarks(Action<string> log = null) => _log = log;

        public void Load(string path)
        {
            // The list is reset before the path is checked, so a blank path leaves an empty list
            // rather than the previous contents.
            _entries.Clear();
            _snapshot = null;
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                bool verified;
                var loaded = AtomicSaveFile.Read(path, ReadEntries, out verified);
                if (loaded != null)
                {
                    // Merging instead of adding directly folds duplicate lines for the same
                    // endpoint into one entry.
                    for (int i = 0; i < loaded.Count; i++) MergeLoadedEntry(loaded[i]);
                }
            }
            catch
            {
                // Corrupt bookmark file: start fresh rather than crash the join menu.
                _entries.Clear();
            }
            // Applies the caps to whatever the file held. For example, seven pinned lines leave
            // the five most recently used pinned, and the other two are demoted to recent.
            TrimAndSort();
            _snapshot = null;
        }

        public void Save(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                AtomicSaveFile.Write(path, WriteEntries);
            }
            catch (Exception ex)
            {
                _log?.Invoke("[Bookmarks] Could not save hosts list: " + ex.Message);
            }
        }

        /// <summary>Promote (or create) the entry after a successful connect and persist.</summary>
        public void RecordSuccess(JoinTarget target, string hostName, long nowUnix, string savePath = null)
        {
            // A null target or blank address is ignored entirely: nothing changes and nothing is
            // saved.
            if (target == null || string.IsNullOrWhiteSpace(target.Address)) return;
            var address = target.Address.Trim();
            // The port is normalised to 0 for Steam so that the new entry looks the same as one
            // loaded from disk.
            var port = target.Transport == JoinTransport.Steam ? 0 : target.Port;
            // Name precedence is the explicit hostName, then the target's own name, then empty. An
            // existing entry keeps its old name when both are blank.
            var resolvedName = !string.IsNullOrWhiteSpace(hostName) ? hostName.Trim()
                : !string.IsNullOrWhiteSpace(target.HostName) ? target.HostName.Trim()
                : "";

            var existing = FindEntry(target.Transport, address, port);
            if (existing != null)
            {
                existing.LastUsedUnix = nowUnix;
                if (!string.IsNullOrWhiteSpace(resolvedName)) existing.HostName = resolvedName;
            }
            else
            {
                _entries.Add(new SavedHostEntry
                {
                    Transport = target.Transport,
                    Address = address,
                    Port = port,
                    HostName = resolvedName,
                    Pinned = false,
                    LastUsedUnix = nowUnix
                });
            }

            // A new entry is unpinned, so a sixth recent entry pushes the least recently used
            // recent entry out of the list.
            TrimAndSort();
            _snapshot = null;
            if (savePath != null) Save(savePath);
        }

        /// <summary>True when the entry was found and its pin toggled; false when the entry does not exist.</summary>
        public bool TogglePin(JoinTransport transport, string address, int port, string savePath = null)
        {
            var entry = FindEntry(transport, address, port);
            if (entry == null) return false;

            entry.Pinned = !entry.Pinned;
            // The cap is enforced here, protecting the just-pinned entry, before TrimAndSort runs.
            // TrimAndSort alone would unpin the least recently used pinned entries, which could be
            // the one the user just pinned.
            if (entry.Pinned) EnforcePinCap(entry);

            TrimAndSort();
            _snapshot = null;
            if (savePath != null) Save(savePath);
            return true;
        }

        public bool Remove(JoinTransport transport, string address, int port, string savePath = null)
        {
            bool removed = false;
            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // visited yet. Every matching entry is removed, not just the first.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].Matches(transport, address, port))
                {
                    _entries.RemoveAt(i);
                    removed = true;
                }
            }
            if (!removed) return false;

            // No re-sort is needed, because removing entries keeps the existing order and can only
            // lower the counts.
            _snapshot = null;
            if (savePath != null) Save(savePath);
            return true;
        }

        /// <summary>Stable display order: pinned (by recency), then recent (by recency). Rebuilt after mutations only.</summary>
        public SavedHostEntry[] Snapshot() => _snapshot ?? (_snapshot = _entries.ToArray());

        private SavedHostEntry FindEntry(JoinTransport transport, string address, int port)
        {
            // Stored addresses are trimmed, so the lookup trims the query the same way.
            var addr = (address ?? "").Trim();
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Matches(transport, addr, port)) return _entries[i];
            return null;
        }

        private void MergeLoadedEntry(SavedHostEntry incoming)
        {
            if (incoming == null || string.IsNullOrWhiteSpace(incoming.Address)) return;
            var existing = FindEntry(incoming.Transport, incoming.Address, incoming.Port);
            if (existing == null) { _entries.Add(incoming); return; }

            // Pinned state is ORed. The entry with the newer or equal timestamp wins the time, and
            // also the name if its name is non-blank. An older line can only fill in a name that
            // is missing.
            existing.Pinned |= incoming.Pinned;
            if (incoming.LastUsedUnix >= existing.LastUsedUnix)
            {
                existing.LastUsedUnix = incoming.LastUsedUnix;
                if (!string.IsNullOrWhiteSpace(incoming.HostName)) existing.HostName = incoming.HostName;
            }
            else if (string.IsNullOrWhiteSpace(existing.HostName) && !string.IsNullOrWhiteSpace(incoming.HostName))
            {
                existing.HostName = incoming.HostName;
            }
        }

        /// <summary>
        /// Unpins the least recently used pinned entry other than keepPinned until at most
        /// MaxPinned remain. Unpinned entries stay in the list, and the recent cap in TrimAndSort
        /// may then drop them.
        /// </summary>
        private void EnforcePinCap(SavedHostEntry keepPinned)
        {
            int pinned = 0;
            for (int i = 0; i < _entries.Count; i++) if (_entries[i].Pinned) pinned++;
            while (pinned > MaxPinned)
            {
                SavedHostEntry evicted = null;
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    if (!e.Pinned || ReferenceEquals(e, keepPinned)) continue;
                    if (evicted == null || e.LastUsedUnix < evicted.LastUsedUnix) evicted = e;
                }
                // Stops when no other pinned entry is left to unpin, so the loop cannot spin
                // forever.
                if (evicted == null) break;
                evicted.Pinned = false;
                pinned--;
            }
        }

        /// <summary>
        /// Splits entries into pinned and recent. Pinned overflow is demoted into the recent list
        /// before the recent cap is applied, so a demoted entry can be dropped entirely. At most
        /// ten entries survive.
        /// </summary>
        private void TrimAndSort()
        {
            var pinned = new List<SavedHostEntry>();
            var recent = new List<SavedHostEntry>();
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                if (e.Pinned) pinned.Add(e); else recent.Add(e);
            }

            pinned.Sort(CompareByRecencyThenEndpoint);
            if (pinned.Count > MaxPinned)
            {
                for (int i = MaxPinned; i < pinned.Count; i++) { pinned[i].Pinned = false; recent.Add(pinned[i]); }
                pinned.RemoveRange(MaxPinned, pinned.Count - MaxPinned);
            }

            recent.Sort(CompareByRecencyThenEndpoint);
            if (recent.Count > MaxRecent) recent.RemoveRange(MaxRecent, recent.Count - MaxRecent);

            _entries.Clear();
            _entries.AddRange(pinned);
            _entries.AddRange(recent);
            // The lists are already trimmed, and this sort puts the pinned block first with each
            // block ordered by recency.
            _entries.Sort(CompareFinal);
        }

        private static int CompareFinal(SavedHostEntry a, SavedHostEntry b)
        {
            // Swapping a and b makes true sort before false, so pinned entries come first.
            var byPin = b.Pinned.CompareTo(a.Pinned);
            return byPin != 0 ? byPin : CompareByRecencyThenEndpoint(a, b);
        }

        private static int CompareByRecencyThenEndpoint(SavedHostEntry a, SavedHostEntry b)
        {
            // Most recent first. Ties fall back to transport, then address ignoring case, then
            // port, so the order is the same on every run.
            var byTime = b.LastUsedUnix.CompareTo(a.LastUsedUnix);
            if (byTime != 0) return byTime;
            var byTransport = a.Transport.CompareTo(b.Transport);
            if (byTransport != 0) return byTransport;
            var byAddress = string.Compare(a.Address, b.Address, StringComparison.OrdinalIgnoreCase);
            return byAddress != 0 ? byAddress : a.Port.CompareTo(b.Port);
        }

        // --- Text container, version 'v1'. One line per
        // entry: v1|pinned|L-or-S|address|port|lastUsedUnix|<escaped-name>. Writers always emit
        // 'v1'; readers skip any line that does not parse. ---

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private void WriteEntries(Stream stream)
        {
            // leaveOpen keeps the stream owned by AtomicSaveFile. The UTF-8 encoding writes no
            // byte-order mark, and NewLine "\n" makes the file identical on every platform.
            using (var w = new StreamWriter(stream, Utf8NoBom, 4096, leaveOpen: true))
            {
                w.NewLine = "\n";
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    w.Write(LineVersion); w.Write('|');
                    w.Write(e.Pinned ? '1' : '0'); w.Write('|');
                    w.Write(e.Transport == JoinTransport.Steam ? 'S' : 'L'); w.Write('|');
                    w.Write((e.Address ?? "").Trim()); w.Write('|');
                    w.Write(e.Port.ToString(CultureInfo.InvariantCulture)); w.Write('|');
                    w.Write(e.LastUsedUnix.ToString(CultureInfo.InvariantCulture)); w.Write('|');
                    // The name is the last field and is escaped, so a '|' or line break in it
                    // cannot change the field count.
                    w.WriteLine(Escape(e.HostName));
                }
                w.Flush();
            }
        }

        private static List<SavedHostEntry> ReadEntries(Stream stream)
        {
            var result = new List<SavedHostEntry>();
            // Byte-order marks are detected, so a file that gained a BOM still reads.
            using (var r = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    // Blank lines and lines that fail to parse are skipped one by one, so a single
                    // bad line does not discard the rest of the file.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    SavedHostEntry entry;
                    if (TryParseLine(line, out entry)) result.Add(entry);
                }
            }
            return result;
        }

        private static bool TryParseLine(string line, out SavedHostEntry entry)
        {
            entry = null;
            var fields = SplitFields(line);
            // Exactly seven fields are required. An unescaped extra '|' produces more fields, and
            // the line is rejected.
            if (fields.Count != 7) return false;
            if (!string.Equals(fields[0], LineVersion, StringComparison.Ordinal)) return false;

            bool pinned;
            if (fields[1] == "1") pinned = true;
            else if (fields[1] == "0") pinned = false;
            else return false;

            JoinTransport transport;
            if (fields[2] == "L") transport = JoinTransport.Lan;
            else if (fields[2] == "S") transport = JoinTransport.Steam;
            else return false;

            var address = (fields[3] ?? "").Trim();
            if (string.IsNullOrEmpty(address)) return false;

            int port;
            if (!int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) return false;
            // A LAN port must be between 1 and 65535. A Steam port only has to be between 0 and
            // 65535, and it is then stored as 0.
            if (transport == JoinTransport.Lan)
            {
                if (port < 1 || port > 65535) return false;
            }
            else
            {
                if (port < 0 || port > 65535) return false;
                port = 0;
            }

            long lastUsed;
            if (!long.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out lastUsed)) return false;

            entry = new SavedHostEntry
            {
                Transport = transport,
                Address = address,
                Port = port,
                HostName = Unescape(fields[6]),
                Pinned = pinned,
                LastUsedUnix = lastUsed
            };
            return true;
        }

        // Split on '|' that the escape layer did not neutralize: a preceding backslash escapes
        // exactly one following char, so track that parity while scanning.
        private static List<string> SplitFields(string line)
        {
            // Backslashes are kept in the pieces; Unescape removes them later. For example, a\|b|c
            // gives the fields a\|b and c. A line ending in '|' gives a final empty field, so an
            // entry with no name still has seven fields.
            var parts = new List<string>(7);
            int start = 0;
            bool escaped = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (escaped) { escaped = false; continue; }
                if (c == '\\') { escaped = true; continue; }
                if (c == '|')
                {
                    parts.Add(line.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(line.Substring(start));
            return parts;
        }

        private static string Escape(string value)
        {
            // Null and empty both write as an empty field.
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\\') sb.Append("\\\\");
                else if (c == '|') sb.Append("\\|");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unescape(string value)
        {
            // With no backslash the value is returned as it is. A lone trailing backslash is kept
            // literally. Any escape other than \n or \r yields the character itself, so \| becomes
            // | and \\ becomes a single backslash.
            if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0) return value ?? "";
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    var next = value[++i];
                    if (next == 'n') sb.Append('\n');
                    else if (next == 'r') sb.Append('\r');
                    else sb.Append(next);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
