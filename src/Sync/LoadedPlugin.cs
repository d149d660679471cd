namespace SailwindCoop.Sync
{
    /// <summary>
    /// One plug-in the loader has loaded, as the mod list needs it. A plain record instead of
    /// BepInEx's PluginInfo, so the list can be built and compared without the game; in the game
    /// it is made from Chainloader.PluginInfos (ModCheck.LoadedPlugins). Strings default to empty
    /// rather than null.
    /// </summary>
    public sealed class LoadedPlugin
    {
        public string Guid = "";
        public string Name = "";
        public string Version = "";

        /// <summary>The full path of the plug-in's DLL; ModCatalog finds its unit under Plugins from it.</summary>
        public string Location = "";
    }
}
