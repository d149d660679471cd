// Stand-in for the game's spyglass (Assembly-CSharp): how far it is lowered from the eye while
// held, and how far it is zoomed in.
public class ShipItemSpyglass : ShipItem
{
    /// <summary>Degrees the held spyglass is turned down from the eye: 0 raised, far below -10 lowered.</summary>
    public float heldRotationOffset;

    /// <summary>The zoom, 0 (out) to 1 (in).</summary>
    private float currentZoom;
}
