// Stand-in for the game's items (Assembly-CSharp): ShipItem, the component of every item the
// player can carry, as far as a saved item needs it. The pointer's pick-up and drop are in GoPointer.cs.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ShipItem : PickupableItem
{
    /// <summary>How much one use takes: a sip, a bite or a measure of oil.</summary>
    protected const float UsePerHold = 0.25f;

    /// <summary>The item wakes as it comes into the world (loaded, bought, grown); it has nothing to set up here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    /// <summary>What the item holds: a crate's goods, a bottle's drink, a lantern's oil.</summary>
    public float amount;

    /// <summary>The item's condition, 100 when new; a bottle's is how full it is.</summary>
    public float health = 100f;

    /// <summary>The item's category (food, tool, ...) by the game's number for it.</summary>
    public int category;

    /// <summary>How much fire the item makes as firewood in a stove; 0 when it does not burn.</summary>
    public float firewoodAmount;

    /// <summary>The player owns the item (a shop's item is not sold until it is bought).</summary>
    public bool sold;

    /// <summary>A hammer nailed the item to where it stands.</summary>
    public bool nailed;

    /// <summary>What the item is worth, in coins.</summary>
    public int value;

    /// <summary>What the player reads pointing at the item: its name, and what it holds.</summary>
    public string lookText;

    /// <summary>
    /// The player holds the use button with the item in hand. The game's drinkable and edible
    /// items (ShipItemBottle, ShipItemFood) drink or eat here; every item of this small world but
    /// a bottle (which drinks its health) is used up so: each call takes one use from what it
    /// holds, down to empty.
    /// </summary>
    public virtual void OnAltHeld()
    {
        amount = Mathf.Max(0f, amount - UsePerHold);
    }

    /// <summary>
    /// Each frame after the others' LateUpdate, the item's own late work: items that carry or
    /// follow something (a rack's swords, a sight line) place it here. A plain item has none.
    /// </summary>
    private void LateUpdate() => ExtraLateUpdate();

    public virtual void ExtraLateUpdate()
    {
    }

    /// <summary>The player clicked the item with <paramref name="heldItem"/> in hand; true when it took it. A plain item takes nothing.</summary>
    public virtual bool OnItemClick(PickupableItem heldItem) => false;

    /// <summary>Writes the look text again after what the item holds changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLookText()
    {
        lookText = amount > 0f ? name + " (" + amount.ToString("0.##") + ")" : name;
    }

    /// <summary>The index of the item's prefab in the prefab directory, as its SaveablePrefab says; -1 without one.</summary>
    public int GetPrefabIndex()
    {
        SaveablePrefab saveable = GetComponent<SaveablePrefab>();
        return saveable != null ? saveable.prefabIndex : -1;
    }

    /// <summary>The item is used up or broken: it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem()
    {
        Destroy(gameObject);
    }
}
