// Stand-in for the game's sea region (Assembly-CSharp): a part of the map with its own islands and
// weather. The stand-in world has no regions; Scrambled Seas keeps them by index.
using UnityEngine;

public class Region : MonoBehaviour
{
}
