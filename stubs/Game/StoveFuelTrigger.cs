// Stand-in for the game's stove fuel hatch (StoveFuelTrigger, in Assembly-CSharp): firewood put in
// it feeds the stove (currentFuel counts the pieces) and is gone. The stand-in world has no stove.
using System.Runtime.CompilerServices;

public class StoveFuelTrigger : UnityEngine.MonoBehaviour
{
    private int currentFuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertFuel(ShipItem fuel)
    {
        if (fuel == null || fuel.firewoodAmount <= 0f) return;
        currentFuel++;
        fuel.DestroyItem();
    }
}
