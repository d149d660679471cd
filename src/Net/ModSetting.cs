/*
 * One configuration value, addressed by plugin GUID, section and key.
 */
namespace SailwindCoop.Net
{
    public sealed class ModSetting
    {
        public string Guid = "";
        public string Section = "";
        public string Key = "";
        public string Value = "";
    }
}
