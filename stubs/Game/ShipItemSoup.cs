// Stand-in for the game's soup pot (Assembly-CSharp): the water and the food energy in it, cooked or
// not yet, and its cooking (CookableFoodSoup). Clicked with a bottle in hand, the bottle's drink goes
// in as water; with a food in hand, the food goes in whole.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemSoup : ShipItem
{
    public float currentWater;
    public float currentEnergy;
    public float currentUncookedEnergy;

    /// <summary>The player clicked the pot with <paramref name="heldItem"/> in hand; true when it went in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (heldItem is ShipItemBottle bottle && bottle.health > 0f)
        {
            currentWater += bottle.health;
            bottle.health = 0f;
        }
        else if (heldItem is ShipItemFood food && food.amount > 0f)
        {
            currentUncookedEnergy += food.amount;
            food.DestroyItem();
        }
        else return false;
        UpdateLookText();
        return true;
    }
}

/// <summary>The cooking of a soup pot's food over a stove.</summary>
public class CookableFoodSoup : MonoBehaviour
{
    /// <summary>One step of cooking at that heat: the pot's uncooked food cooks, and a boil takes water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cook(float heat, bool boiling)
    {
        ShipItemSoup pot = GetComponent<ShipItemSoup>();
        if (pot == null || heat <= 0f) return;
        float cooked = Mathf.Min(pot.currentUncookedEnergy, heat * Time.deltaTime);
        pot.currentUncookedEnergy -= cooked;
        pot.currentEnergy += cooked;
        if (boiling) pot.currentWater = Mathf.Max(0f, pot.currentWater - heat * Time.deltaTime);
    }
}
