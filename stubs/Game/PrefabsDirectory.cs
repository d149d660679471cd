// Stand-in for the game's prefab directory (Assembly-CSharp): the item prefabs a save's
// prefabIndex refers to. The prefabs are inactive templates under the directory's object, each
// with its SaveablePrefab, ShipItem (the bottle's is a ShipItemBottle, the oar's a ShipItemOar, the
// bread's a ShipItemFood, the chronometer's a ShipItemClock; the crate is also cargo, a Good), and rigid-body side (an ItemRigidbody and
// a 1 kg body, lying still until a pointer lets go of the item); a load instantiates them, and a
// forage spot the coconut.
//
// Which item a slot holds depends on what is installed, as content mods add to the game's own. Here a
// game folder may have a text file (ItemsFile, "items.txt") whose lines "SLOT NAME" install another
// item, named NAME, in that slot in place of the game's own (NAME pipe: the game's pipe); the file is read when the directory starts.
using System.IO;
using UnityEngine;

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;

    /// <summary>The item prefabs, by prefabIndex.</summary>
    public GameObject[] directory;

    /// <summary>The ShipItem of each directory prefab, by the same index.</summary>
    public ShipItem[] shipItems;

    /// <summary>The file that puts other items in slots, or null; the game executable sets it at start.</summary>
    public static string ItemsFile;

    /// <summary>The sail prefabs; this world has none.</summary>
    public GameObject[] sails = new GameObject[0];

    private void Awake()
    {
        instance = this;
        directory = new[]
        {
            Cargo(Prefab(0, "crate", 10f), 0),
            Bottle(1),
            Prefab(2, "lantern", 1f),
            Oar(3),
            Prefab<ShipItemFood>(4, "bread", 1f),
            // The fruit a forage spot grows (WorldItemSpawner).
            Prefab(5, "coconut", 1f),
            Prefab<ShipItemClock>(6, "chronometer", 1f),
        };
        if (ItemsFile != null && File.Exists(ItemsFile))
            foreach (string line in File.ReadAllLines(ItemsFile))
            {
                string[] fields = line.Trim().Split(new[] { ' ' }, 2);
                if (fields.Length == 2 && int.TryParse(fields[0], out int slot) && slot >= 0 && slot < directory.Length)
                {
                    // The game's own pipe, which no slot of this world holds otherwise; any other name is a mod's item.
                    if (fields[1].Trim() == "pipe") directory[slot] = Prefab<ShipItemPipe>(slot, "pipe", 1f);
                    else directory[slot].name = fields[1].Trim();
                }
            }
        shipItems = new ShipItem[directory.Length];
        for (int i = 0; i < directory.Length; i++) shipItems[i] = directory[i].GetComponent<ShipItem>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private GameObject Prefab(int index, string name, float amount) => Prefab<ShipItem>(index, name, amount);

    /// <summary>A mod's item in slot <paramref name="index"/>, in place of the game's; it holds <paramref name="amount"/>.</summary>
    public T Replace<T>(int index, string name, float amount = 1f) where T : ShipItem
    {
        GameObject prefab = Prefab<T>(index, name, amount);
        directory[index] = prefab;
        T item = prefab.GetComponent<T>();
        shipItems[index] = item;
        return item;
    }

    private GameObject Prefab<T>(int index, string name, float amount) where T : ShipItem
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.transform.SetParent(transform, false);
        prefab.AddComponent<SaveablePrefab>().prefabIndex = index;
        T item = prefab.AddComponent<T>();
        item.amount = amount;
        // This world has no shop: each of its items is the player's own.
        item.sold = true;
        prefab.AddComponent<Rigidbody>().isKinematic = true;
        item.itemRigidbodyC = prefab.AddComponent<ItemRigidbody>();
        return prefab;
    }

    /// <summary>Makes the item cargo: a crate of the good <paramref name="goodIndex"/>.</summary>
    private static GameObject Cargo(GameObject prefab, int goodIndex)
    {
        prefab.tag = "Good";
        prefab.AddComponent<Good>().goodIndex = goodIndex;
        return prefab;
    }

    /// <summary>The bottle, full (health 1) of its drink (amount 1).</summary>
    private GameObject Bottle(int index)
    {
        GameObject prefab = Prefab<ShipItemBottle>(index, "bottle", 1f);
        prefab.GetComponent<ShipItem>().health = 1f;
        return prefab;
    }

    /// <summary>The oar, with its blade's point and the wake there.</summary>
    private GameObject Oar(int index)
    {
        GameObject prefab = Prefab<ShipItemOar>(index, "oar", 0f);
        ShipItemOar oar = prefab.GetComponent<ShipItemOar>();
        var blade = new GameObject("oar blade");
        blade.transform.SetParent(prefab.transform, false);
        oar.waterPos = blade.transform;
        var wake = new GameObject("oar wake", typeof(ParticleSystem));
        wake.transform.SetParent(blade.transform, false);
        oar.wakeParticles = wake.GetComponent<ParticleSystem>();
        return prefab;
    }
}
