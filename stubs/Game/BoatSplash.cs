// Stand-in for the game's bow splash (BoatSplash, in Assembly-CSharp): the sound of a boat's bow
// hitting the waves. The stand-in world's boat has none.
using UnityEngine;

public class BoatSplash : MonoBehaviour
{
    private AudioSource audio;
}
