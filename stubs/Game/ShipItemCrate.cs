// Stand-in for the game's crate (Assembly-CSharp): a crate of goods; its contents' prefab names what
// it holds, and smoked food keeps longer in it.
using UnityEngine;

public class ShipItemCrate : ShipItem
{
    public bool smokedFood;

    private GameObject containedPrefab;
}
