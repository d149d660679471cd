// Stand-in for the game's bilge pump (BilgePump, in Assembly-CSharp): the player grabs its handle
// to pump. The stand-in world's boat has none.
using System.Runtime.CompilerServices;

public class BilgePump : GoPointerButton
{
    /// <summary>The pointer on the pump's handle, or null.</summary>
    public GoPointer pumping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer pointer)
    {
        if (unclickable) return;
        pumping = pointer;
    }
}
