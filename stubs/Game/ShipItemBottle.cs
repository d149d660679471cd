// Stand-in for the game's drinks (Assembly-CSharp): a bottle, whose use drinks a measure of what
// it holds as the player's mouth swallows, and the elixirs, drunk at once by their second use.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemBottle : ShipItem
{
    /// <summary>The player drinks from the bottle while it holds something.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltHeld()
    {
        if (amount <= 0f) return;
        base.OnAltHeld();
        if (Refs.playerMouthCol != null) Refs.playerMouthCol.PlayDrinkSound();
    }

    /// <summary>The player clicked the bottle with another in hand: that one's drink is poured in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (!(heldItem is ShipItemBottle other) || other == this || other.amount <= 0f) return false;
        amount += other.amount;
        other.amount = 0f;
        UpdateLookText();
        return true;
    }
}

/// <summary>An elixir: its use drinks it all.</summary>
public class ShipItemElixir : ShipItem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        if (amount <= 0f) return;
        amount = 0f;
        if (Refs.playerMouthCol != null) Refs.playerMouthCol.PlayDrinkSound();
    }
}

/// <summary>An elixir of unknown effect, drunk like any other.</summary>
public class ShipItemRandomElixir : ShipItem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        if (amount <= 0f) return;
        amount = 0f;
        if (Refs.playerMouthCol != null) Refs.playerMouthCol.PlayDrinkSound();
    }
}
