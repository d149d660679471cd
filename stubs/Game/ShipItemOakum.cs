// Stand-in for the game's oakum (Assembly-CSharp): the fibre pressed into a leaking seam, a measure at
// a time, through the hull damage the player clicks with it in hand. The stand-in world has neither.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemOakum : ShipItem
{
    /// <summary>What one press of oakum takes.</summary>
    public const float PerPress = 0.1f;

    /// <summary>Presses a measure into the seam before the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        amount = Mathf.Max(0f, amount - PerPress);
    }
}

/// <summary>A leak in a hull; oakum clicked onto it seals it.</summary>
public class HullDamageButton : GoPointerButton
{
    /// <summary>How much water comes in, 0 when sealed.</summary>
    public float damage = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnItemClick(PickupableItem heldItem)
    {
        if (!(heldItem is ShipItemOakum oakum) || oakum.amount <= 0f || damage <= 0f) return;
        oakum.amount = Mathf.Max(0f, oakum.amount - ShipItemOakum.PerPress);
        damage = Mathf.Max(0f, damage - ShipItemOakum.PerPress);
    }
}
