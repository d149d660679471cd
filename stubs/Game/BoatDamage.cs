// Stand-in for the game's boat damage (Assembly-CSharp), the part that says whether the boat has
// sunk. The game keeps it on the boat's parent object.
using UnityEngine;

public class BoatDamage : MonoBehaviour
{
    /// <summary>The boat has sunk.</summary>
    public bool sunk;
}
