// Stand-in for the game's climbing (Assembly-CSharp): clicking the ratlines puts the player where
// they were hit, and a boat's ladder puts the player controller at its top. The stand-in world's
// boat has neither.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPButtonRatlines : GoPointerButton
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivateHit(RaycastHit hit)
    {
        if (Refs.ovrController != null) Refs.ovrController.transform.position = hit.point;
    }
}

public class BoatLadder : GoPointerButton
{
    /// <summary>Where a climb up the ladder ends.</summary>
    public Transform top;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        GameObject controller = GameObject.FindWithTag("PlayerController");
        if (controller != null && top != null) controller.transform.position = top.position;
    }
}
