// Stand-in for the game's shipyard (Assembly-CSharp): the yard whose refit page the player has
// open. While it is open (GameState.currentShipyard) the yard holds the boat the player came in,
// GameState.currentBoat, out of the water for the refit. The stand-in world has no shipyard, so
// currentShipyard stays null.
using UnityEngine;

public class Shipyard : MonoBehaviour
{
}

public static partial class GameState
{
    /// <summary>The shipyard whose refit page is open, or null.</summary>
    public static Shipyard currentShipyard;
}
