// Stand-in for the game's prefab directory (Assembly-CSharp): the item prefabs a save's
// prefabIndex refers to. The prefabs are inactive templates under the directory's object, each
// with its SaveablePrefab and ShipItem; a load instantiates them.
using UnityEngine;

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;

    /// <summary>The item prefabs, by prefabIndex.</summary>
    public GameObject[] directory;

    /// <summary>The ShipItem of each directory prefab, by the same index.</summary>
    public ShipItem[] shipItems;

    /// <summary>The sail prefabs; this world has none.</summary>
    public GameObject[] sails = new GameObject[0];

    private void Awake()
    {
        instance = this;
        directory = new[]
        {
            Prefab(0, "crate", 10f),
            Prefab(1, "bottle", 1f),
            Prefab(2, "lantern", 1f),
        };
        shipItems = new ShipItem[directory.Length];
        for (int i = 0; i < directory.Length; i++) shipItems[i] = directory[i].GetComponent<ShipItem>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private GameObject Prefab(int index, string name, float amount)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.transform.SetParent(transform, false);
        prefab.AddComponent<SaveablePrefab>().prefabIndex = index;
        prefab.AddComponent<ShipItem>().amount = amount;
        return prefab;
    }
}
