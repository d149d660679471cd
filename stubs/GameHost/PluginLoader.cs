// Stand-in for the BepInEx Chainloader: finds the plug-ins under BepInEx/plugins, resolves their
// dependencies from that folder, fills Chainloader.PluginInfos and adds each plug-in component.
// It also does the Windows loader's part for a plug-in's native libraries: kernel32 is the
// stand-in in stubs/native, and a library the plug-in imports by name is found in the "native"
// folder beside it, where the plug-in loads it from through kernel32.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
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
            // With its subfolders: the native libraries are in plugin/native.
            foreach (string file in Directory.GetFiles(builtFolder, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(builtFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        }

        public void LoadAll()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // The co-op plug-in wakes last, so its parts for the other mods find them loaded,
            // those in their own folders as well as the loose ones.
            string own = Path.Combine(Paths.PluginPath, "SailwindCoop") + Path.DirectorySeparatorChar;
            foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                .OrderBy(file => file.StartsWith(own, StringComparison.Ordinal)))
            {
                Type[] types;
                try
                {
                    Assembly assembly = Assembly.LoadFrom(file);
                    ResolveNativeImports(assembly);
                    types = assembly.GetTypes();
                }
                catch (BadImageFormatException)
                {
                    // A native library, not a .NET one: BepInEx passes over it too.
                    continue;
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

        /// <summary>
        /// The native libraries of a plug-in's [DllImport]s: "kernel32" is the stand-in built
        /// beside GameHost, and NAME is native/NAME.dll beside the plug-in when that file exists.
        /// Anything else is left to the runtime's own search.
        /// </summary>
        private static void ResolveNativeImports(Assembly assembly)
        {
            string nativeDir = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", "native");
            try
            {
                NativeLibrary.SetDllImportResolver(assembly, (name, from, searchPath) =>
                {
                    string file = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name : name + ".dll";
                    string path = string.Equals(file, "kernel32.dll", StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(AppContext.BaseDirectory, "libkernel32.so")
                        : Path.Combine(nativeDir, file);
                    return File.Exists(path) ? NativeLibrary.Load(path) : IntPtr.Zero;
                });
            }
            catch (InvalidOperationException)
            {
                // The assembly was loaded before and has its resolver.
            }
        }
    }
}
