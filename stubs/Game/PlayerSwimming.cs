// Stand-in for the game's swimming (PlayerSwimming, in Assembly-CSharp): whether the player swims.
// The stand-in world has no water, so the player never does unless something sets it.
using UnityEngine;

public class PlayerSwimming : MonoBehaviour
{
    /// <summary>The player is in the water.</summary>
    public static bool swimming;
}
