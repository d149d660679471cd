using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SailwindCoop.Avatar
{
    /// <summary>
    /// The captain's saved crew outfits: a named list of (name, appearance key) pairs persisted to a
    /// small plain text file.
    ///
    /// The format is deliberately readable and hand-editable: one outfit per line,
    /// <c>Name&lt;TAB&gt;NPC#...</c>. That lets a captain share a look by pasting the line into someone
    /// else's outfits file. Lines starting with <c>#</c> are comments; a malformed line is skipped, not
    /// fatal, so one bad edit cannot destroy the rest of the list.
    ///
    /// This class owns only the data and its file I/O.
    /// </summary>
    public sealed class AvatarOutfitStore
    {
        public readonly List<OutfitEntry> Outfits = new List<OutfitEntry>();

        public const int MaxNameLength = 24;
        const string Header = "# Saved crew outfits (Name <TAB> Look). Copy a line to share.";
        /// <summary>
        /// True when the last <see cref="Load"/> could not read the file (eg it is locked). <see cref="Save"/>
        /// re-reads the file once more while this is set and refuses to rewrite it if it is still unreadable,
        /// so a file that was good but momentarily unreadable is never clobbered.
        /// </summary>
        public bool LoadFailed { get; private set; }

        /// <summary>
        /// Replace the in-memory list from disk. Missing file = empty list, not an error.
        /// A line that is not parseable is skipped individually.
        /// </summary>
        public void Load(string path, Action<string> warn = null)
        {
            // All three collections are reset so a reload never mixes with stale lines from an
            // earlier file.
            Outfits.Clear();
            _keptLines.Clear();
            _seenLines.Clear();
            LoadFailed = false;
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                foreach (var line in ReadLinesStrict(path))
                    TakeLine(line);
            }
            catch (Exception e)
            {
                // A file we could not read is not trusted as a complete list - but it is not discarded either;
                // Save() tries to read it again before deciding whether to rewrite it.
                LoadFailed = true;
                warn?.Invoke("[Outfits] Could not read saved outfits: " + e.Message);
            }
        }

        /// <summary>
        /// Write the list. Creates the directory if it has to. New contents go to "&lt;path&gt;.tmp" first and
        /// only then replace the real file, so a crash mid-write can never leave a truncated list in its place.
        /// On any I/O failure the old file is left untouched.
        ///
        /// Before it writes, Save takes back into memory any line of the file it has not seen yet, so outfits
        /// written to the file by someone else in the meantime are kept rather than discarded by the rewrite.
        /// A file that was unreadable at load and is still unreadable is not rewritten.
        /// </summary>
        public bool Save(string path, Action<string> warn = null)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (LoadFailed)
            {
                // The file was unreadable when we loaded it. Try once more before deciding: if it reads now,
                // take back what it holds and carry on with the normal save.
                try
                {
                    var lines = ReadLinesStrict(path);
                    // This is cleared only after a read succeeds. A file that has gone missing by
                    // now reads as empty and counts as readable.
                    LoadFailed = false;
                    foreach (var line in lines)
                        if (!_seenLines.Contains(line)) TakeLine(line);
                }
                catch (Exception e)
                {
                    // Still unreadable - decline to touch it at all.
                    warn?.Invoke("[Outfits] Refused to overwrite unreadable outfits file: " + e.Message);
                    return false;
                }
            }
            string tmp = path + ".tmp";
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Whatever was written to the file since it was last read must not be destroyed by this write.
                if (File.Exists(path))
                    foreach (var line in ReadLinesStrict(path))
                        if (!_seenLines.Contains(line)) TakeLine(line);

                var lines = new List<string>(Outfits.Count + _keptLines.Count + 1) { Header };
                // Null entries and blank names or keys, which callers may put in the public list,
                // are skipped rather than written.
                foreach (var entry in Outfits)
                    if (entry != null && !string.IsNullOrEmpty(entry.Name) && !string.IsNullOrEmpty(entry.Key))
                        lines.Add(entry.Name + "\t" + entry.Key);
                // Comments and anything we could not parse, so round-tripping the file never loses a note or
                // a line from a newer version of the mod.
                lines.AddRange(_keptLines);

                // Write the whole text first, and only then replace the real file.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, Utf8Write))
                {
                    // CRLF endings make every line, including kept ones, end the same way.
                    sw.NewLine = "\r\n";            // Notepad-friendly
                    for (int i = 0; i < lines.Count; i++) sw.WriteLine(lines[i]);
                }
                // File.Replace when the destination exists, otherwise a plain move.
                if (File.Exists(path)) File.Replace(tmp, path, null, true);
                else File.Move(tmp, path);

                // The file on disk is now exactly what was written.
                _seenLines.Clear();
                // Only after a successful replace does the set become exactly the written lines,
                // header included, so the next Save does not re-take its own output.
                foreach (var line in lines) _seenLines.Add(line);
                return true;
            }
            catch (Exception e)
            {
                warn?.Invoke("[Outfits] Could not save outfits: " + e.Message);
                // Cleanup is best-effort, so a second failure cannot hide the error already
                // reported.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Add a new outfit, or re-point an existing one of the same (case-insensitive) name to a new look.
        /// An empty name gets the next free default name. Returns false when the key is not a valid appearance.
        /// </summary>
        public bool Upsert(string rawName, string key, out string cleanName)
        {
            cleanName = CleanName(rawName);
            // cleanName is set even when this returns false for a bad key.
            if (cleanName.Length == 0) cleanName = NextName();
            string safe = NpcAppearance.SanitizeSelection(key);
            if (string.IsNullOrEmpty(safe)) return false;
            for (int i = 0; i < Outfits.Count; i++)
            {
                // Matching ignores case, so saving "boat" re-points "Boat" and renames it to
                // "boat".
                if (string.Equals(Outfits[i].Name, cleanName, StringComparison.OrdinalIgnoreCase))
                {
                    Outfits[i].Name = cleanName;     // keep the captain's last spelling
                    Outfits[i].Key = safe;
                    return true;
                }
            }
            Outfits.Add(new OutfitEntry { Name = cleanName, Key = safe });
            return true;
        }

        public bool DeleteAt(int index)
        {
            if (index < 0 || index >= Outfits.Count) return false;
            // The removed outfit's line is still in _seenLines, so the re-read in Save does not
            // bring it back from the file.
            Outfits.RemoveAt(index);
            return true;
        }

        /// <summary>The saved name for an appearance key, or null when that look is not one the captain saved.</summary>
        public string FindNameForKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < Outfits.Count; i++)
                if (string.Equals(Outfits[i].Key, key, StringComparison.OrdinalIgnoreCase)) return Outfits[i].Name;
            return null;
        }

        /// <summary>"Outfit 1", "Outfit 2", ... whichever is free.</summary>
        public string NextName()
        {
            // This always ends: with Count outfits, at most Count + 1 candidates are tried. If
            // "Outfit 1" and "outfit 2" are taken, "Outfit 3" is returned.
            for (int n = 1; ; n++)
            {
                string candidate = "Outfit " + n;
                bool taken = false;
                for (int i = 0; i < Outfits.Count; i++)
                    if (string.Equals(Outfits[i].Name, candidate, StringComparison.OrdinalIgnoreCase)) { taken = true; break; }
                if (!taken) return candidate;
            }
        }

        /// <summary>Strip control characters (a pasted newline must not start a "new outfit" or break the file), trim, and cap the length.</summary>
        public static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // This also drops TAB, so a saved name can never contain the separator and split
                // its own line.
                if (!char.IsControl(c)) sb.Append(c);
            }
            string s = sb.ToString().Trim();
            if (s.Length > MaxNameLength) s = s.Substring(0, MaxNameLength).TrimEnd();
            // This runs after the length cap, so the result can be shorter than 24. For example,
            // "## Boat" becomes "Boat".
            return s.TrimStart('#', ' ');       // a name must not start like a comment
        }

        /// <summary>
        /// Strict decoding makes invalid bytes throw, so Load sets LoadFailed and Save will not
        /// rewrite a file whose text could not be read back faithfully.
        /// </summary>
        static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);
        static readonly UTF8Encoding Utf8Write = new UTF8Encoding(false);   // no BOM

        // Comments and malformed lines are kept so Save() writes them back rather than silently deleting
        // what the captain (or a newer version of the mod) put there.
        readonly List<string> _keptLines = new List<string>();

        // Every line of the file as it was last loaded or written. Save() compares the file against this so
        // it only takes in lines that changed on disk and never keeps the same line twice.
        readonly HashSet<string> _seenLines = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Read all lines of the file, decoding strictly as UTF-8: bytes that are not valid UTF-8 make the
        /// read throw instead of being silently replaced. A missing file yields an empty list.
        /// </summary>
        static List<string> ReadLinesStrict(string path)
        {
            var result = new List<string>();
            if (!File.Exists(path)) return result;
            // The whole file is read at once and parsed from memory. The detected BOM is stripped,
            // so the first line compares cleanly with the header and the '#' check.
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
            using (var reader = new StreamReader(ms, Utf8Strict, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null) result.Add(line);
            }
            return result;
        }

        /// <summary>Parse one file line into the list. Comments and unparseable lines are KEPT so Save() round-trips them.</summary>
        void TakeLine(string line)
        {
            // Every line is marked seen before filtering, including blanks and the header. This
            // lets the re-read in Save skip them, and a line already taken is never taken or kept
            // a second time.
            _seenLines.Add(line);
            if (line.Trim().Length == 0 || line == Header) return;      // Save() writes a fresh header
            if (line[0] == '#') { _keptLines.Add(line); return; }
            int tab = line.IndexOf('\t');
            // A name must come before the first TAB. A line that starts with TAB or has none is
            // kept verbatim, not parsed.
            string name = tab > 0 ? CleanName(line.Substring(0, tab)) : "";
            string key = tab > 0 ? NpcAppearance.SanitizeSelection(line.Substring(tab + 1)) : "";
            if (name.Length == 0 || !NpcAppearance.IsNpcKey(key)) { _keptLines.Add(line); return; }   // bad edit: keep it on disk, skip it in memory
            for (int i = 0; i < Outfits.Count; i++)
                if (string.Equals(Outfits[i].Name, name, StringComparison.OrdinalIgnoreCase)) { Outfits[i].Key = key; return; }
            Outfits.Add(new OutfitEntry { Name = name, Key = key });
        }

        public sealed class OutfitEntry
        { public string Name; public string Key; }
    }
}
