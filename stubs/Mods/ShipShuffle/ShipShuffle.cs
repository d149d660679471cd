// Stand-in for the Ship Shuffle mod (a BepInEx plug-in): its setting General/Enabled, which says
// whether the boats for sale are shuffled when a world is generated. The stand-in world has no
// shipyards to shuffle; the co-op plug-in reads only the setting.
using BepInEx;

namespace ShipShuffle
{
    [BepInPlugin("com.skeptic043.sailwind.shipshuffle", "Ship Shuffle", "1.0.0")]
    public class ShipShufflePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "Shuffles the boats for sale when a world is generated.");
        }
    }
}
