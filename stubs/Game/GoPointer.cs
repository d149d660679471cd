// Stand-in for the game's pointer (GoPointer, in Assembly-CSharp), the parts the plug-in reaches:
// what the pointer holds, dropping it, and the buttons it presses (clickedButton, and the
// stickyClickedButton it keeps pressed), which the game keeps private. The pointer's buttons'
// release calls are on GoPointerButton; the item's rigid-body side is ItemRigidbody. The stand-in
// player has no pointer: no GoPointer is in its world.
using UnityEngine;

public class GoPointer : MonoBehaviour
{
    private GoPointerButton heldItem;
    private GoPointerButton clickedButton;
    private GoPointerButton stickyClickedButton;
    private float currentThrowPower;

    /// <summary>The item in the pointer's hand, or null.</summary>
    public GoPointerButton GetHeldItem() => heldItem;

    /// <summary>Lets go of the held item where it is.</summary>
    public void DropItem()
    {
        if (heldItem is ShipItem item) item.held = null;
        heldItem = null;
        currentThrowPower = 0f;
    }
}

public partial class GoPointerButton
{
    /// <summary>The pointer let go of the button.</summary>
    public virtual void OnUnactivate() { }

    /// <summary>That pointer let go of the button.</summary>
    public virtual void OnUnactivate(GoPointer pointer) { }

    /// <summary>The button is no longer pressed.</summary>
    public virtual void Unclick() { }

    /// <summary>The button is no longer kept pressed.</summary>
    public virtual void UnStickyClick() { }
}

/// <summary>The collider a player pushes a boat off a dock by; players may still sit on it.</summary>
public class DockPushCol : GoPointerButton
{
}

/// <summary>An inventory slot the player keeps an item in.</summary>
public partial class GPButtonInventorySlot : GoPointerButton
{
}

public partial class ShipItem
{
    /// <summary>The pointer holding the item, or null.</summary>
    public GoPointer held;

    /// <summary>The item's rigid-body side, or null.</summary>
    public ItemRigidbody itemRigidbodyC;

    /// <summary>The boat the item is on, or null.</summary>
    public Transform currentActualBoat;

    /// <summary>The walk collider of the boat the item is on, or null.</summary>
    public Transform currentWalkCol;
}

/// <summary>An item's rigid-body side: the ShipItem it moves, and where it is stowed.</summary>
public class ItemRigidbody : MonoBehaviour
{
    private ShipItem shipItem;
    private GPButtonInventorySlot currentInventorySlot;
    private ShipItem currentBox;

    /// <summary>The item is in a stove.</summary>
    public bool inStove;

    public ShipItem GetShipItem() => shipItem;

    /// <summary>The inventory slot the item is in, or null.</summary>
    public GPButtonInventorySlot GetCurrentInventorySlot() => currentInventorySlot;

    /// <summary>The box the item is in, or null.</summary>
    public ShipItem GetCurrentBox() => currentBox;
}
