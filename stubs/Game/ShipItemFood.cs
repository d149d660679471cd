// Stand-in for the game's food (ShipItemFood, in Assembly-CSharp): an item the player eats by
// holding the use button with it in hand, a bite at a time (a bite is one use, as ShipItem takes
// it), each bite feeding the player's own needs.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemFood : ShipItem
{
    /// <summary>How much a whole one (amount 1) feeds the player.</summary>
    private const float Nutrition = 20f;

    /// <summary>The player takes a bite while there is something left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltHeld()
    {
        if (amount <= 0f) return;
        float before = amount;
        base.OnAltHeld();
        PlayerNeeds.food = Mathf.Min(100f, PlayerNeeds.food + Nutrition * (before - amount));
    }
}
