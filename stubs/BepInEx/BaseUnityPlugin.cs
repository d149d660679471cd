// Stand-in for the BepInEx loader: the plug-in base class, its attribute, its loaded-plug-in
// record and the loader's folders under the game folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// A version string that System.Version cannot parse throws here, while BepInEx catches
        /// that case and leaves Version null.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// A class without BepInPlugin throws NullReferenceException at metadata.GUID here, while
        /// BepInEx checks first and throws InvalidOperationException.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info)
                ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>GameHost: the game folder that BepInEx is installed in.</summary>
        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID, filled by the GameHost as it loads them.</summary>
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } =
            new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
