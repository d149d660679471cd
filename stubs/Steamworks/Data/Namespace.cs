// Stand-in for the Steam client (Facepunch.Steamworks): its Steamworks.Data namespace, which the
// plug-in imports; none of its types are used.
namespace Steamworks.Data
{
    internal static class Namespace
    {
    }
}
