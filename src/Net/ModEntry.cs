/*
 * Describes one installed mod: its folder, plugins and files, plus a completeness flag. It also
 * derives a display name and the total file size from those arrays.
 */
namespace SailwindCoop.Net
{
    public sealed class ModEntry
    {
        public string Folder = "";
        public bool Complete;
        public ModPlugin[] Plugins = new ModPlugin[0];
        public ModListFile[] Files = new ModListFile[0];

        // The folder when there is one, otherwise the first file, otherwise the first plugin's name.
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Folder)) return Folder;
                if (Files.Length > 0) return Files[0].Path;
                return Plugins.Length > 0 ? Plugins[0].Name : "?";
            }
        }

        public long TotalBytes
        {
            get
            {
                // Sums into a long so many large int sizes cannot overflow. An empty Files array
                // gives 0.
                long total = 0;
                for (int i = 0; i < Files.Length; i++) total += Files[i].Size;
                return total;
            }
        }
    }
}
