// Stand-in for the game's fish on a rod's line (FishingRodFish, in Assembly-CSharp): the fish that
// bites, with the rod whose line it is on. The stand-in world has no rod, so no fish bites.
using UnityEngine;

public class FishingRodFish : MonoBehaviour
{
    /// <summary>The rod whose line the fish is on.</summary>
    private ShipItemFishingRod rod;
}
