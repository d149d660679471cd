using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    public enum ModDiffKind
    {
        Same,
        /// <summary>None of the entry's plug-ins is loaded here.</summary>
        Missing,
        /// <summary>Loaded here, but another version, a partial load, another package or another build.</summary>
        Different,
    }

    /// <summary>How one entry of the host's mod list compares with this machine (ModCatalog.Compare).</summary>
    public sealed class ModDiff
    {
        /// <summary>The entry's position in the host's list.</summary>
        public int Index;
        public ModEntry Entry;
        public ModDiffKind Kind;

        /// <summary>
        /// Why the entry is Different, for the player; empty otherwise. Never null: Compare reads
        /// its Length to tell whether a difference was already found.
        /// </summary>
        public string Detail = "";
    }
}
