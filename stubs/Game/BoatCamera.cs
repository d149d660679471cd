// Stand-in for the game's boat camera (Assembly-CSharp), the part that says whether it is on: the
// view that leaves the player's head to look at the boat from outside.
using UnityEngine;

public class BoatCamera : MonoBehaviour
{
    /// <summary>The boat camera is the view.</summary>
    public static bool on;
}
