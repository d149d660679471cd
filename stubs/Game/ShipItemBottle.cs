// Stand-in for the game's drinks (Assembly-CSharp): a bottle, whose health is how full it is (1 full)
// and its amount the drink it holds, whose use drinks a sip of it as the player's mouth swallows, and
// the elixirs, drunk at once by their second use.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemBottle : ShipItem
{
    /// <summary>The player drinks a sip from the bottle while it is not empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltHeld()
    {
        if (health <= 0f) return;
        health = Mathf.Max(0f, health - UsePerHold);
        if (Refs.playerMouthCol != null) Refs.playerMouthCol.PlayDrinkSound();
    }

    /// <summary>The player clicked the bottle with another in hand: that one's drink is poured in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (!(heldItem is ShipItemBottle other) || other == this || other.health <= 0f) return false;
        amount = other.amount;
        health += other.health;
        other.health = 0f;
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
