/*
 * One file in a mod listing, with its size, relative path and hash bytes.
 */
namespace SailwindCoop.Net
{
    public sealed class ModListFile
    {
        public int Size;
        public string Path = "";
        public byte[] Hash = System.Array.Empty<byte>();
    }
}
