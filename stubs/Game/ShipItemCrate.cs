// Stand-in for the game's crates (ShipItemCrate, in Assembly-CSharp): a crate's amount is how many
// goods it holds sealed inside, and containedPrefab the prefab of those goods; smoked food keeps
// longer in it. What is packed in an open crate before it is sealed is in its CrateInventory
// (CrateInventory.cs).
using UnityEngine;

public class ShipItemCrate : ShipItem
{
    public bool smokedFood;

    /// <summary>The prefab of the goods sealed inside, or null (private, as in the game: the mods set it by reflection).</summary>
    private GameObject containedPrefab;
}
