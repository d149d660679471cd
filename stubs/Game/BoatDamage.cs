// Stand-in for the game's boat damage (Assembly-CSharp), the part that says whether the boat has
// sunk and how much water it has taken. The game keeps it on the boat's parent object; the stand-in
// world's boat, which has no parent, carries its own.
using UnityEngine;

public class BoatDamage : MonoBehaviour
{
    /// <summary>The boat has sunk.</summary>
    public bool sunk;

    /// <summary>The water in the hull, as a fraction of what it holds (0 dry).</summary>
    public float waterLevel;

    /// <summary>How many units of water the hull holds when full.</summary>
    public float waterUnitsCapacity = 200f;
}
