// Stand-in for the game's crates (ShipItemCrate, in Assembly-CSharp): a crate's amount is how many
// goods it holds sealed inside, and containedPrefab the prefab of those goods. What is packed in an
// open crate before it is sealed is in its CrateInventory (CrateInventory.cs).
using UnityEngine;

public class ShipItemCrate : ShipItem
{
    /// <summary>The prefab of the goods sealed inside, or null.</summary>
    public GameObject containedPrefab;
}
