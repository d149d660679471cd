// Stand-in for the game's boat references (Assembly-CSharp): BoatRefs on a boat's root object, which
// the game and other mods are handed to name a boat. The plug-in only looks it up on a boat.
using UnityEngine;

public class BoatRefs : MonoBehaviour
{
}
