using System;
using System.IO;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Which folder and file names a mod list may carry. The paths in a host's list come from
    /// another machine, so one is only turned into a local path once every segment is a plain
    /// name. The rules are Windows' (the game's platform) on every system, so two machines never
    /// disagree about whether a path is acceptable.
    /// </summary>
    internal static class ModPathRules
    {
        // Characters Windows refuses in a file name; control characters are refused as well.
        private static readonly char[] Invalid = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>
        /// One path segment: not empty, not "." or "..", no separator, no invalid or control
        /// character, and no trailing dot or space (Windows drops those, so "a." would name the
        /// same file as "a").
        /// </summary>
        public static bool IsSafeName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return false;
            }
            if (name.IndexOfAny(Invalid) >= 0)
            {
                return false;
            }
            foreach (char c in name)
            {
                if (c < ' ')
                {
                    return false;
                }
            }
            char last = name[name.Length - 1];
            return last != '.' && last != ' ';
        }

        /// <summary>
        /// A relative path with '/' between segments, each a safe name; so no leading slash, no
        /// empty segment and nothing that climbs out of its folder.
        /// </summary>
        public static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            foreach (string segment in path.Split('/'))
            {
                if (!IsSafeName(segment))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The full local path of a '/'-relative path under root. Throws InvalidDataException for
        /// a path that is not safe or would land outside root; the safe-path test alone should
        /// already keep it inside, the prefix test is the last guard.
        /// </summary>
        public static string Resolve(string root, string relative)
        {
            if (string.IsNullOrEmpty(root) || !IsSafeRelativePath(relative))
            {
                throw new InvalidDataException("refused mod path '" + relative + "'");
            }
            string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(top, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("mod path '" + relative + "' leaves its folder");
            }
            return full;
        }
    }
}
