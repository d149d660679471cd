// Stand-in for the game's player controller (OVRPlayerController, in Assembly-CSharp): the
// behaviour on the player that turns the movement input into the body's motion through its
// CharacterController. The stand-in moves nothing; it holds the motion it would apply next
// (the private MoveThrottle) and is on or off as the game gives or takes the player's control.
using UnityEngine;

public class OVRPlayerController : MonoBehaviour
{
    /// <summary>The motion the controller adds next frame; the game keeps it private (mods reach it by reflection).</summary>
#pragma warning disable CS0169
    private Vector3 MoveThrottle;
#pragma warning restore CS0169
}
