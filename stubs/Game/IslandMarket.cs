// Stand-in for the game's port market (IslandMarket, in Assembly-CSharp), as far as the trade book
// names it: the market whose prices it shows.
using UnityEngine;

public class IslandMarket : MonoBehaviour
{
}
