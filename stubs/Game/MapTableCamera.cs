// Stand-in for the game's map table view (MapTableCamera, in Assembly-CSharp): the camera that looks
// down on a chart spread on a table, enabled while the player studies it. The stand-in world has
// no map table, so its camera is never on.
using UnityEngine;

public class MapTableCamera : MonoBehaviour
{
    /// <summary>The map table view of the scene, set as it wakes.</summary>
    public static MapTableCamera instance;

    /// <summary>The view's camera; enabled while the player looks at a chart.</summary>
    public Camera cam;

    private void Awake()
    {
        instance = this;
    }
}
