// Stand-in for the game's steering wheel (GPButtonSteeringWheel, in Assembly-CSharp): the player
// grabs it to steer. The stand-in world's boat has none.
using System.Runtime.CompilerServices;

public class GPButtonSteeringWheel : GoPointerButton
{
    /// <summary>The pointer holding the wheel, or null.</summary>
    public GoPointer steering;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer pointer)
    {
        if (unclickable) return;
        steering = pointer;
    }
}
