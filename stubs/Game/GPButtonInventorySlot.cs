// Stand-in for the game's inventory (Assembly-CSharp): a slot of the player's belt, which holds one
// item out of the world; the pointer stores its held item in an empty slot and takes it back out.
using UnityEngine;

public partial class GPButtonInventorySlot
{
    /// <summary>The slot's place on the belt, from 0.</summary>
    public int slotIndex;

    /// <summary>The item stored here, or null.</summary>
    public ShipItem currentItem;

    /// <summary>Stores an item: it leaves the world until it is taken out.</summary>
    public void StoreItem(ShipItem item)
    {
        if (currentItem != null || item == null) return;
        currentItem = item;
        item.gameObject.SetActive(false);
    }

    /// <summary>Takes the stored item out, back into the world.</summary>
    public ShipItem TakeItem()
    {
        ShipItem item = currentItem;
        currentItem = null;
        if (item != null) item.gameObject.SetActive(true);
        return item;
    }
}
