/*
 * Identifies one plugin by GUID, display name and version string.
 */
namespace SailwindCoop.Net
{
    public sealed class ModPlugin
    {
        public string Guid = "";
        public string Name = "";
        public string Version = "";
    }
}
