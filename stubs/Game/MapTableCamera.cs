// Stand-in for the game's map table view (MapTableCamera, in Assembly-CSharp): the camera that looks
// down on a chart spread on a table, enabled while the player studies it (currentMap) until the view
// is left. The stand-in world has no map table, so its camera is never on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MapTableCamera : MonoBehaviour
{
    /// <summary>The map table view of the scene, set as it wakes.</summary>
    public static MapTableCamera instance;

    /// <summary>The view's camera; enabled while the player looks at a chart.</summary>
    public Camera cam;

    /// <summary>The chart looked at, or null.</summary>
    public ShipItem currentMap;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableMapCam(ShipItem lookAtMap, PickupableItem heldItem, int mapIndex)
    {
        currentMap = lookAtMap;
        if (cam != null) cam.enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableMapCam()
    {
        currentMap = null;
        if (cam != null) cam.enabled = false;
    }
}
