// Stand-in for the game's knife (Assembly-CSharp): it cuts a slice off food that can be sliced
// (FoodState.slicePrefabIndex names the slice's prefab; 0 is food that is not sliced) and opens a
// tobacco pack. The stand-in world has no knife.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemKnife : ShipItem
{
    /// <summary>A slice comes off the food: it holds one measure less.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CutFood(FoodState food)
    {
        if (food == null || food.slicePrefabIndex == 0) return;
        ShipItem whole = food.GetComponent<ShipItem>();
        if (whole != null) whole.amount = Mathf.Max(0f, whole.amount - 1f);
    }
}

/// <summary>How food is: here only the prefab its slices are made from.</summary>
public class FoodState : MonoBehaviour
{
    public int slicePrefabIndex;
}

/// <summary>A pack of tobacco, opened by cutting it.</summary>
public class ShipItemTobaccoPack : ShipItem
{
    public bool opened;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CutPack()
    {
        opened = true;
    }
}
