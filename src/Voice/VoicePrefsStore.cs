/*
 * Keeps per-player mute and volume entries in memory under sanitized keys, loads them from a
 * tab-separated text file through AtomicSaveFile.Read, and rewrites the whole file on each Set of
 * a non-transient key. Load must run first, because it records the path and the LoadFailed flag
 * that Save checks. Lines that are not usable entries are carried through untouched and written
 * back ahead of the sorted entries. A player left at the default settings (unmuted, volume about
 * 1) has its entry removed instead of stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SailwindCoop.Sync;

namespace SailwindCoop.Voice
{
    /// <summary>
    /// Disk-backed per-player voice mute/volume store.
    /// </summary>
    /// <remarks>
    /// A mute sticks for a player across sessions. Transient <c>netid-…</c> keys are
    /// session-local and never persisted.
    /// Format: <c>key&lt;TAB&gt;mutedFlag&lt;TAB&gt;volume</c> per line; comment, blank and
    /// malformed lines are kept as they are.
    /// </remarks>
    internal sealed class VoicePrefsStore
    {
        public struct Entry
        {
            public bool Muted;
            public float Volume;
        }

        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Comment, blank, malformed and empty-key lines, in file order; each save writes them back
        /// first, or writes the Header when there are none.
        /// </summary>
        private readonly List<string> _keptLines = new List<string>();
        private string _path;
        private const string Header =
            "# Per-player voice settings (VoiceKey <TAB> Muted(0|1) <TAB> Volume(0.00..2.00)).";

        // Strict (throwOnInvalid) decoder so an invalid-UTF-8 read inside the atomic-save helper's
        // read callback throws instead of being silently masked as decoded text.
        private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);
        private static readonly Encoding Utf8Write = new UTF8Encoding(false);

        public bool LoadFailed { get; private set; }

        public void Load(string path, Action<string> warn = null)
        {
            _path = path;
            _entries.Clear();
            _keptLines.Clear();
            LoadFailed = false;
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // With neither the file nor its backup present, loading ends with no entries and
                // LoadFailed false, so the first Set creates the file.
                if (!File.Exists(path) && !File.Exists(path + ".bak")) return;
                bool usedBackup;
                string text = AtomicSaveFile.Read<string>(path, delegate(Stream stream)
                {
                    using (StreamReader reader = new StreamReader(stream, Utf8Strict, false))
                        return reader.ReadToEnd();
                }, out usedBackup);
                using (StringReader reader = new StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) TakeLine(line);
                }
            }
            catch (Exception ex)
            {
                // Once set, Save writes nothing until a later Load succeeds, so a file that could
                // not be read is never overwritten.
                LoadFailed = true;
                try { if (warn != null) warn("[VoicePrefs] Could not read " + path + ": " + ex.Message); }
                catch { }
            }
        }

        public Entry Get(string voiceKey)
        {
            string key = SanitizeKey(voiceKey);
            Entry entry;
            // An empty sanitized key or an unknown player yields the default entry (unmuted,
            // volume 1).
            if (key.Length > 0 && _entries.TryGetValue(key, out entry)) return entry;
            return new Entry { Muted = false, Volume = 1f };
        }

        public bool IsMuted(string voiceKey)
        {
            return Get(voiceKey).Muted;
        }

        public float GetVolume(string voiceKey)
        {
            return Get(voiceKey).Volume;
        }

        public void Set(string voiceKey, bool muted, float volume, Action<string> warn = null)
        {
            string key = SanitizeKey(voiceKey);
            if (key.Length == 0) return;
            float vol = ClampVolume(volume);
            // Unmuted and within 0.005 of 1 counts as default; for example, a volume of 1.004
            // removes the key. Transient keys stay in memory but never trigger a save.
            if (!muted && Math.Abs(vol - 1f) < 0.005f) _entries.Remove(key);
            else _entries[key] = new Entry { Muted = muted, Volume = vol };
            if (!IsTransientKey(key)) Save(warn);
        }

        private void TakeLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
            { _keptLines.Add(line); return; }
            string[] fields = line.Split('\t');
            // Lines with fewer than three fields are kept verbatim; fields after the third are
            // ignored.
            if (fields.Length < 3 || string.IsNullOrWhiteSpace(fields[0]))
            { _keptLines.Add(line); return; }
            string key = SanitizeKey(fields[0]);
            // Transient keys found in the file are dropped entirely, so the next save removes
            // them. Lines whose key sanitizes to empty are kept as text.
            if (key.Length == 0 || IsTransientKey(key))
            { if (key.Length == 0) _keptLines.Add(line); return; }
            // Only "1" means muted. An unparseable volume falls back to 1, and a later duplicate
            // key overwrites an earlier one.
            bool muted = fields[1].Trim() == "1";
            float volume;
            if (!float.TryParse(fields[2].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out volume))
                volume = 1f;
            _entries[key] = new Entry { Muted = muted, Volume = ClampVolume(volume) };
        }

        private void Save(Action<string> warn)
        {
            // Saving needs a path from Load and a successful read; otherwise it returns without a
            // warning.
            if (string.IsNullOrWhiteSpace(_path) || LoadFailed) return;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder();
                if (_keptLines.Count == 0) sb.AppendLine(Header);
                else for (int i = 0; i < _keptLines.Count; i++) sb.AppendLine(_keptLines[i]);
                // Keys are sorted ordinally, so the same entries always produce the same file
                // text.
                List<string> keys = new List<string>(_entries.Keys);
                keys.Sort(StringComparer.Ordinal);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (IsTransientKey(keys[i])) continue;
                    Entry entry = _entries[keys[i]];
                    sb.Append(keys[i]).Append('\t')
                      .Append(entry.Muted ? '1' : '0').Append('\t')
                      .Append(entry.Volume.ToString("F2", CultureInfo.InvariantCulture))
                      .AppendLine();
                }
                byte[] bytes = Utf8Write.GetBytes(sb.ToString());
                AtomicSaveFile.Write(_path, delegate(Stream s) { s.Write(bytes, 0, bytes.Length); }, false);
            }
            catch (Exception ex)
            {
                try { if (warn != null) warn("[VoicePrefs] Could not save " + _path + ": " + ex.Message); }
                catch { }
            }
        }

        private static bool IsTransientKey(string key)
        {
            // The prefix match ignores case, so "NETID-7" is transient too.
            return !string.IsNullOrEmpty(key) && key.StartsWith("netid-", StringComparison.OrdinalIgnoreCase);
        }

        internal static string SanitizeKey(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int rawLen = raw.Length;
            // Fast path: the key is returned unchanged when it has at most 40 characters, no
            // leading '#', no leading or trailing whitespace and no control characters.
            if (rawLen <= 40 && raw[0] != '#' && !char.IsWhiteSpace(raw[0]) &&
                !char.IsWhiteSpace(raw[rawLen - 1]))
            {
                bool allValid = true;
                for (int i = 0; i < rawLen; i++)
                    if (char.IsControl(raw[i])) { allValid = false; break; }
                if (allValid) return raw;
            }

            // Slow path: trim, drop control characters (tab, CR and LF among them), stop at 40
            // characters, trim again, and turn a leading '#' into '_' so the key cannot be read
            // back as a comment. For example, "  #abc\t" becomes "_abc".
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string trimmed = raw.Trim();
            StringBuilder sb = new StringBuilder(trimmed.Length);
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsControl(c) || c == '\t' || c == '\r' || c == '\n') continue;
                sb.Append(c);
                if (sb.Length >= 40) break;
            }
            string key = sb.ToString().Trim();
            if (key.Length == 0) return "";
            if (key[0] == '#') key = "_" + key.Substring(1);
            return key;
        }

        private static float ClampVolume(float vol)
        {
            // NaN and infinity reset to 1; other values are clamped to the 0 to 2 range named in
            // the header.
            if (float.IsNaN(vol) || float.IsInfinity(vol)) return 1f;
            if (vol < 0f) return 0f;
            if (vol > 2f) return 2f;
            return vol;
        }
    }
}
