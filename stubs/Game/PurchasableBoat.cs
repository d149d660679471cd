// Stand-in for the game's boat for sale at a shipyard (Assembly-CSharp). The stand-in world has
// none; Scrambled Seas keeps a list of them to move with their port.
using UnityEngine;

public class PurchasableBoat : MonoBehaviour
{
}
