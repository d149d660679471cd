// Stand-in for the game's crates and cargo (Assembly-CSharp), the withdrawals a pointer makes: a
// crate's inventory holds its items out of the world, a button on it hands the pointer the first
// of them, and a cargo carrier hands out the item at an index. A withdrawn item comes back into the
// world in the pointer's hand; an item packed in leaves the world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What a crate holds, out of the world.</summary>
public class CrateInventory : MonoBehaviour
{
    public List<ShipItem> containedItems = new List<ShipItem>();

    /// <summary>Packs the item into the crate, out of the world (out of any hand first).</summary>
    public void InsertItem(ShipItem item)
    {
        if (item == null || containedItems.Contains(item)) return;
        if (item.held != null) item.held.DropItem();
        containedItems.Add(item);
        item.gameObject.SetActive(false);
    }
}

/// <summary>The button of a crate's inventory that takes an item out.</summary>
public class CrateInventoryButton : GoPointerButton
{
    /// <summary>Hands the pointer the first item of the crate's inventory, when its hand is empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer activatingPointer)
    {
        CrateInventory inventory = GetComponentInParent<CrateInventory>();
        if (inventory == null || inventory.containedItems.Count == 0) return;
        Withdraw.Into(activatingPointer, inventory.containedItems, 0);
    }
}

/// <summary>A store of cargo the player takes items from one by one.</summary>
public class CargoCarrier : MonoBehaviour
{
    /// <summary>The items carried, out of the world.</summary>
    public List<ShipItem> items = new List<ShipItem>();

    /// <summary>Hands the pointer the item at <paramref name="index"/>, when its hand is empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WithdrawItem(GoPointer pointer, int index)
    {
        Withdraw.Into(pointer, items, index);
    }
}

internal static class Withdraw
{
    /// <summary>Takes the item at the index out of the list into the pointer's empty hand.</summary>
    internal static void Into(GoPointer pointer, List<ShipItem> items, int index)
    {
        if (pointer == null || pointer.GetHeldItem() != null || index < 0 || index >= items.Count) return;
        ShipItem item = items[index];
        items.RemoveAt(index);
        item.gameObject.SetActive(true);
        pointer.PickUpItem(item);
    }
}
