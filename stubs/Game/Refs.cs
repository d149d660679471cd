// Stand-in for the game's references (Refs, in Assembly-CSharp): static fields the game sets at a
// world's load to the player's parts, and SetPlayerControl, which gives or takes the player's
// control by turning the player's two controllers on or off.
using UnityEngine;

public static class Refs
{
    /// <summary>The player's character controller, its walking collider.</summary>
    public static CharacterController charController;

    /// <summary>The player's movement behaviour.</summary>
    public static OVRPlayerController ovrController;

    /// <summary>The player's mouth, which eats and drinks.</summary>
    public static MouthCol playerMouthCol;

    /// <summary>The player as seen in the boat it is aboard; in the stand-in world the body itself.</summary>
    public static Transform observerMirror;

    /// <summary>The world a disembarking player goes back to; null is the scene root.</summary>
    public static Transform shiftingWorld;

    /// <summary>On: the player walks and looks about; off: both controllers are off and the player cannot move.</summary>
    public static void SetPlayerControl(bool on)
    {
        if (charController != null) charController.enabled = on;
        if (ovrController != null) ovrController.enabled = on;
    }
}
