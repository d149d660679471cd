// Stand-in for the game's wind (Assembly-CSharp): the wind blowing over the sea now, in m/s, which
// the game's weather sets. The stand-in world has no weather of its own: the wind is still unless
// something sets it.
using UnityEngine;

public class Wind : MonoBehaviour
{
    public static Vector3 currentWind;
}
