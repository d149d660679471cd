namespace SailwindCoop.Sync
{
    /// <summary>
    /// One row of ModCatalog.SimulationSettings: a mod's config entry that changes the shared
    /// world, so host and guest must agree on it. Guid, Section and Key find the entry; Mod and
    /// Note are for the player ("takes effect at once", "needs a restart").
    /// </summary>
    public sealed class ModSettingRule
    {
        public readonly string Mod;
        public readonly string Guid;
        public readonly string Section;
        public readonly string Key;
        public readonly string Note;

        public ModSettingRule(string mod, string guid, string section, string key, string note)
        {
            Mod = mod;
            Guid = guid;
            Section = section;
            Key = key;
            Note = note;
        }
    }

    /// <summary>A ruled setting whose value differs between the host and this machine.</summary>
    public sealed class ModSettingDiff
    {
        public ModSettingRule Rule;
        public string Host = "";
        public string Local = "";
    }
}
