// Stand-in for the game's saveable markers (Assembly-CSharp): SaveablePrefab on an item made from
// a PrefabsDirectory prefab (which prefab, and the item's id in this world), SaveableObject on a
// scene object the save keeps by its scene index (a boat).
using UnityEngine;

public class SaveablePrefab : MonoBehaviour
{
    /// <summary>The item's slot in PrefabsDirectory.instance.directory.</summary>
    public int prefabIndex;

    /// <summary>The item's id in its world, kept by the save; 0 on a prefab.</summary>
    public int instanceId;
}

public class SaveableObject : MonoBehaviour
{
    /// <summary>The object's index among the scene's saveable objects (SaveLoadManager.GetObject).</summary>
    public int sceneIndex;
}
