// Stand-in for the game's cooking (Assembly-CSharp): a cookable item and the spot on a stove that
// cooks it. Food set on a stove's cook trigger lies there, cooking, until it is taken off; the
// stand-in world has no stove with a trigger, so nothing lies on one.
using UnityEngine;

/// <summary>An item that cooks on a stove.</summary>
public class CookableFood : MonoBehaviour
{
    private StoveCookTrigger currentCookTrigger;

    /// <summary>The stove spot the food lies on, cooking, or null.</summary>
    public StoveCookTrigger GetCurrentCookTrigger() => currentCookTrigger;
}

/// <summary>A stove's cooking spot.</summary>
public class StoveCookTrigger : MonoBehaviour
{
    /// <summary>The food lying here, or null.</summary>
    public CookableFood currentFood;

    /// <summary>The stove this spot is on; null for a spot of another cooker (a pan's).</summary>
    public ShipItemStove stove;
}
