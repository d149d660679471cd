// Stand-in for the game's axe (ShipItemAxe, in Assembly-CSharp): holding the use button swings it
// back, the next hold brings it down on the item it points at, and chopping an item wears it down
// until it breaks apart. The stand-in world has no axe.
using System.Runtime.CompilerServices;

public class ShipItemAxe : ShipItem
{
    /// <summary>How much of an item's health one chop takes.</summary>
    private const float ChopDamage = 50f;

    /// <summary>The axe is raised, ready to come down.</summary>
    private bool swingingBack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltHeld()
    {
        if (!swingingBack)
        {
            swingingBack = true;
            return;
        }
        swingingBack = false;
        ShipItem target = held != null ? held.GetPointedAtItem() : null;
        if (target != null && target != this) ChopItem(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChopItem(ShipItem item)
    {
        item.health -= ChopDamage;
        if (item.health <= 0f) item.DestroyItem();
    }
}
