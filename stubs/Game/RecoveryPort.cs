// Stand-in for the game's recovery port (Assembly-CSharp), where a lost boat is brought back. The
// stand-in world has none; Scrambled Seas keeps a list of them to move with their port.
using UnityEngine;

public class RecoveryPort : MonoBehaviour
{
}
