// Stand-in for the BepInEx Chainloader: finds the plug-ins under BepInEx/plugins, resolves their
// dependencies from that folder, fills Chainloader.PluginInfos and adds each plug-in component.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace GameHost
{
    public sealed class PluginLoader
    {
        private readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        public PluginLoader(string gameFolder)
        {
            Directory.CreateDirectory(gameFolder);
            Paths.SetGameRoot(gameFolder);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string file = new AssemblyName(args.Name).Name + ".dll";
                string found = Directory.EnumerateFiles(Paths.PluginPath, file, SearchOption.AllDirectories).FirstOrDefault();
                return found == null ? null : Assembly.LoadFrom(found);
            };
        }

        /// <summary>Copies the built plug-in into the game's plugins folder, as an install would.</summary>
        public void InstallBuiltPlugin(string builtFolder)
        {
            if (!Directory.Exists(builtFolder)) return;
            string target = Path.Combine(Paths.PluginPath, "SailwindCoop");
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(builtFolder))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        }

        public void LoadAll()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception e)
                {
                    _log.LogWarning("Skipping " + Path.GetFileName(file) + ": " + e.Message);
                    continue;
                }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = file };
                    _log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    manager.AddComponent(type);
                }
            }
        }
    }
}
