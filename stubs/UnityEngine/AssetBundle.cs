// Stand-in for the Unity engine (UnityEngine.AssetBundleModule): an asset bundle loaded from its
// file. The stand-in reads no assets from it. As Unity does, it refuses a file that a bundle still
// loaded was read from, and a file that is missing.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly List<string> Loaded = new List<string>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            if (Loaded.Contains(full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            Loaded.Add(full);
            return new AssetBundle { name = Path.GetFileName(path) };
        }
    }
}
