// Stand-in for the game's mooring line (PickupableBoatMooringRope, in Assembly-CSharp): the boat's
// mooring rope. Moored (tied ashore), it holds the boat by the rope it runs out; paying rope out or
// in changes that length, within all the rope there is.
using UnityEngine;

public class PickupableBoatMooringRope : PickupableItem
{
    /// <summary>All the rope there is, in metres.</summary>
    public float maxLength = 20f;

    /// <summary>The rope run out from the boat, in metres.</summary>
    public float ropeLength = 5f;

    /// <summary>The rope is tied ashore.</summary>
    public bool moored;

    /// <summary>The rope is tied ashore at its length.</summary>
    public void Moor() => moored = true;

    /// <summary>Pays <paramref name="metres"/> of rope out (in, when negative).</summary>
    public void PayOut(float metres) => ropeLength = Mathf.Clamp(ropeLength + metres, 0f, maxLength);
}
