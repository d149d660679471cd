// Stand-in for the game's items (Assembly-CSharp): ShipItem, the component of every item the
// player can carry, as far as a saved item needs it. The pointer's pick-up and drop are not here.
using UnityEngine;

public class ShipItem : GoPointerButton
{
    /// <summary>What the item holds: a crate's goods, a bottle's drink, a lantern's oil.</summary>
    public float amount;

    /// <summary>The item's condition, 100 when new.</summary>
    public float health = 100f;
}
