// Stand-in for the game's pointer (GoPointer, in Assembly-CSharp), the parts the plug-in reaches.
// The player's pointer is on its camera. It picks an item up (PickUpItem), carries it HoldDistance
// before it, and lets go of it (DropItem). Holding the main button (the left mouse button) with an
// item in hand charges the throw: currentThrowPower grows by the seconds held, and letting go of the
// button drops the item; once the power passed throwDelay, the item is thrown along the pointer's
// forward with throwForce times the charge past the delay (at most 1), for one physics step. The
// buttons the pointer presses (clickedButton, and the stickyClickedButton it keeps pressed) are
// private, as in the game; their release calls are on GoPointerButton, and the item's rigid-body
// side is ItemRigidbody, whose body lies still (kinematic) until a pointer lets go of the item. A held
// item's PickupCollisionChecker keeps the colliders it touches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointer : MonoBehaviour
{
    /// <summary>How far before the pointer a held item is carried, in metres, unless it is a ShipItem with its own holdDistance.</summary>
    private const float HoldDistance = 0.8f;

    /// <summary>The force of a full throw, in newtons for one physics step: 12 m/s for a 1 kg item.</summary>
    public float throwForce = 600f;

    /// <summary>Seconds the button is held before a release throws rather than drops.</summary>
    public float throwDelay = 0.2f;

    private PickupableItem heldItem;
    private GoPointerButton clickedButton;
    private GoPointerButton stickyClickedButton;
    /// <summary>The item the pointer points at, as of its last frame.</summary>
    private GoPointerButton pointedAtButton;
    private float currentThrowPower;

    /// <summary>The item in the pointer's hand, or null.</summary>
    public PickupableItem GetHeldItem() => heldItem;

    /// <summary>The main button (the left mouse button) went down this frame.</summary>
    public bool MainButtonDown() => Input.GetKeyDown(KeyCode.Mouse0);

    /// <summary>Takes the item in hand, when the hand is empty and nobody holds the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(PickupableItem item)
    {
        if (item == null || heldItem != null || item.held != null) return;
        heldItem = item;
        item.held = this;
        currentThrowPower = 0f;
        Rigidbody body = BodyOf(item);
        if (body != null)
        {
            body.isKinematic = true;
            body.velocity = body.angularVelocity = Vector3.zero;
        }
        Carry();
    }

    /// <summary>Lets go of the held item, thrown with the power charged past throwDelay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem()
    {
        PickupableItem item = heldItem;
        float charge = Mathf.Min(currentThrowPower - throwDelay, 1f);
        heldItem = null;
        currentThrowPower = 0f;
        if (item == null) return;
        item.held = null;
        Rigidbody body = BodyOf(item);
        if (body == null) return;
        body.isKinematic = ((ShipItem)item).itemRigidbodyC.debugForceKinematic;
        if (charge > 0f) body.AddForce(transform.forward * throwForce * charge);
    }

    /// <summary>How far the pointer reaches for an item it points at, in metres.</summary>
    private const float PointReach = 3f;

    /// <summary>The item the pointer points at within reach (the held one aside), or null.</summary>
    public ShipItem GetPointedAtItem()
    {
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position, transform.forward, PointReach))
        {
            ShipItem item = hit.collider.GetComponentInParent<ShipItem>();
            if (item != null && item != heldItem) return item;
        }
        return null;
    }

    /// <summary>The pointer's input each frame: the held item is carried, and the main button charges and throws it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        pointedAtButton = GetPointedAtItem();
        if (heldItem == null) return;
        Carry();
        if (Input.GetKey(KeyCode.Mouse0)) currentThrowPower += Time.deltaTime;
        else if (currentThrowPower > 0f) DropItem();
    }

    private void Carry() =>
        heldItem.transform.position = transform.position + transform.forward * ((heldItem as ShipItem)?.holdDistance ?? HoldDistance);

    private static Rigidbody BodyOf(PickupableItem item) => (item as ShipItem)?.itemRigidbodyC?.GetBody();
}

/// <summary>A button the pointer can pick up and carry.</summary>
public class PickupableItem : GoPointerButton
{
    /// <summary>The pointer holding the item, or null.</summary>
    public GoPointer held;

    /// <summary>What the item does as it is let go of; a plain item does nothing.</summary>
    public virtual void OnDrop() { }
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
    /// <summary>The item's rigid-body side, or null.</summary>
    public ItemRigidbody itemRigidbodyC;

    /// <summary>The boat the item is on, or null.</summary>
    public Transform currentActualBoat;

    /// <summary>The walk collider of the boat the item is on, or null.</summary>
    public Transform currentWalkCol;

    /// <summary>A big item (an oar, a long crate), held by its near end.</summary>
    public bool big;

    /// <summary>How far before the pointer the item is carried, in metres.</summary>
    public float holdDistance = 0.8f;

    /// <summary>The checker of what the item, in hand, would be put down into, or null.</summary>
    public PickupCollisionChecker colChecker;

    /// <summary>The item's rigid-body side, or null.</summary>
    public ItemRigidbody GetItemRigidbody() => itemRigidbodyC;
}

/// <summary>
/// An item's rigid-body side: the ShipItem it moves, its body, and where it is stowed. Here it is
/// on the item's own object, and finds the item and the body there as it wakes.
/// </summary>
public class ItemRigidbody : MonoBehaviour
{
    private ShipItem shipItem;
    private Rigidbody body;
    private GPButtonInventorySlot currentInventorySlot;
    private ShipItem currentBox;

    /// <summary>The item is in a stove.</summary>
    public bool inStove;

    /// <summary>The item is attached to something (hung on a hook, tied on), not lying free.</summary>
    public bool attached;

    /// <summary>The game's debug switch: the body stays kinematic even when a pointer lets go of the item.</summary>
    public bool debugForceKinematic;

    /// <summary>The body's mass with nothing in the item.</summary>
    private float emptyMass;

    private void Awake()
    {
        shipItem = GetComponent<ShipItem>();
        body = GetComponent<Rigidbody>();
        if (body != null) emptyMass = body.mass;
    }

    /// <summary>What the item holds weighs on its body (1 kg a unit), after it changed.</summary>
    public void UpdateMass()
    {
        float held = shipItem is ShipItemSoup pot ? pot.currentWater : shipItem.amount;
        body.mass = emptyMass + Mathf.Max(0f, held);
    }

    public ShipItem GetShipItem() => shipItem;

    public Rigidbody GetBody() => body;

    /// <summary>The inventory slot the item is in, or null.</summary>
    public GPButtonInventorySlot GetCurrentInventorySlot() => currentInventorySlot;

    /// <summary>The box the item is in, or null.</summary>
    public ShipItem GetCurrentBox() => currentBox;
}

/// <summary>
/// The checker of a held item: the colliders that the item's trigger touches, which keep it from being
/// put down into them. Only that record is here; nothing in this small world fills it.
/// </summary>
public class PickupCollisionChecker : MonoBehaviour
{
    /// <summary>The colliders the held item touches, each added on its trigger's enter and removed on its exit.</summary>
    public List<Collider> touching = new List<Collider>();
}
