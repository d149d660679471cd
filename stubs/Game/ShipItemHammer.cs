// Stand-in for the game's hammer (ShipItemHammer, in Assembly-CSharp): holding the use button swings
// it back, the next hold brings it down and nails the item it points at to where it stands; the
// other button pulls that item's nail. The stand-in world has no hammer.
using System.Runtime.CompilerServices;

public class ShipItemHammer : ShipItem
{
    /// <summary>The hammer is raised, ready to come down.</summary>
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
        if (CanNail(target) && !target.nailed) NailItem(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NailItem(ShipItem item)
    {
        item.nailed = true;
    }

    /// <summary>Pulls the nail of the item pointed at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        ShipItem target = held != null ? held.GetPointedAtItem() : null;
        if (CanNail(target) && target.nailed) target.nailed = false;
    }

    /// <summary>Any item but a hammer can be nailed down.</summary>
    public static bool CanNail(ShipItem item) => item != null && !(item is ShipItemHammer);
}
