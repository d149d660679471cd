// Stand-in for the game's forage spots (Assembly-CSharp): a WorldItemSpawner grows an item (here a
// coconut on a palm ashore by the port) that a player takes by picking it up; the spot then stays
// empty for its cooldown, which ItemSpawners keeps for every spot (by itemSpawnerIndex) and counts
// down in seconds of play. A taken item leaves the spot and becomes one of the world's items, with
// an id of its own; until then it has none (id 0), and the save leaves it to the spot. A load starts
// every spot ready, as the save does not keep the cooldowns.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemSpawners : MonoBehaviour
{
    /// <summary>The palms' place ashore, by the port, and the gap between them.</summary>
    private static readonly Vector3 Shore = new Vector3(116f, 0f, 86f);
    private static readonly Vector3 Apart = new Vector3(4f, 0f, 0f);
    private const int Palms = 2;
    /// <summary>The coconut's slot in PrefabsDirectory.</summary>
    private const int Coconut = 5;

    public static ItemSpawners instance;

    /// <summary>Seconds of play until each spot grows its item again, by itemSpawnerIndex; ready at 0 or less.</summary>
    public float[] cooldowns = new float[0];

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        for (int i = 0; i < cooldowns.Length; i++)
            if (cooldowns[i] > 0f) cooldowns[i] -= Time.deltaTime;
    }

    /// <summary>A world is loaded: the spots are there (made the first time) and all of them ready.</summary>
    public static void Populate()
    {
        if (instance == null)
        {
            var spots = new GameObject("forage spots").AddComponent<ItemSpawners>();
            for (int i = 0; i < Palms; i++) WorldItemSpawner.Plant(spots.transform, "palm " + i, Shore + Apart * i, i, Coconut);
        }
        instance.cooldowns = new float[Palms];
    }
}

public class WorldItemSpawner : MonoBehaviour
{
    /// <summary>Which item grows here: its slot in PrefabsDirectory.</summary>
    public int prefabIndex;

    /// <summary>How long the spot stays empty after a take, in seconds of play.</summary>
    public float respawnTime = 600f;

    /// <summary>The spot's cooldown in ItemSpawners.cooldowns.</summary>
    private int itemSpawnerIndex;

    /// <summary>The item grown here, until it is taken; null while the spot is empty.</summary>
    private ShipItem item;

    /// <summary>Makes the spot <paramref name="name"/> at <paramref name="position"/> under <paramref name="parent"/>.</summary>
    internal static WorldItemSpawner Plant(Transform parent, string name, Vector3 position, int index, int prefabIndex)
    {
        var spot = new GameObject(name);
        spot.transform.SetParent(parent, false);
        spot.transform.position = position;
        WorldItemSpawner spawner = spot.AddComponent<WorldItemSpawner>();
        spawner.itemSpawnerIndex = index;
        spawner.prefabIndex = prefabIndex;
        return spawner;
    }

    /// <summary>An empty spot grows its item once its cooldown is over; a held item is taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float[] cooldowns = ItemSpawners.instance.cooldowns;
        if (item == null)
        {
            if (cooldowns[itemSpawnerIndex] <= 0f) Grow();
        }
        else if (item.held != null)
        {
            Take();
            cooldowns[itemSpawnerIndex] = respawnTime;
        }
    }

    private void Grow()
    {
        GameObject prefab = PrefabsDirectory.instance.directory[prefabIndex];
        GameObject grown = Instantiate(prefab, transform);
        grown.name = prefab.name;
        grown.transform.localPosition = Vector3.zero;
        grown.SetActive(true);
        item = grown.GetComponent<ShipItem>();
    }

    /// <summary>The item leaves the spot as one of the world's items, with the id after the world's highest.</summary>
    private void Take()
    {
        item.transform.SetParent(null, true);
        int highest = 0;
        foreach (SaveablePrefab saveable in FindObjectsOfType<SaveablePrefab>()) highest = Mathf.Max(highest, saveable.instanceId);
        item.GetComponent<SaveablePrefab>().instanceId = highest + 1;
        item = null;
    }
}
