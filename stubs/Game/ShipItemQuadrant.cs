// Stand-in for the game's quadrant (Assembly-CSharp): held up to sight the sun or a star, it reads
// the sight line's height above the horizon; the player can hold it closer to read the scale.
using UnityEngine;

public class ShipItemQuadrant : ShipItem
{
    /// <summary>Degrees of the sight line (the quadrant's forward axis) above the horizon, as last read.</summary>
    public float altitude;

    /// <summary>Held closer to the face to read the scale.</summary>
    private bool inspecting;

    /// <summary>Reads the sight line again, for a quadrant moved after the game's own LateUpdate.</summary>
    public override void ExtraLateUpdate()
    {
        altitude = (float)System.Math.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
    }
}
