// Stand-in for the game's save data (Assembly-CSharp): SaveContainer, what a save slot holds, with
// a record per saveable scene object (SaveObjectData) and per item (SavePrefabData). Positions and
// rotations are in world space.
using System.Collections.Generic;
using UnityEngine;

public class SaveContainer
{
    /// <summary>GameState.day.</summary>
    public int day = 1;

    /// <summary>The saveable scene objects (the boat), by scene index.</summary>
    public List<SaveObjectData> savedObjects = new List<SaveObjectData>();

    /// <summary>The items.</summary>
    public List<SavePrefabData> savedPrefabs = new List<SavePrefabData>();

    /// <summary>GameState.modData.</summary>
    public Dictionary<string, string> modData = new Dictionary<string, string>();

    /// <summary>The ports' markets, by port index.</summary>
    public List<SaveMarketData> markets = new List<SaveMarketData>();
}

/// <summary>A port's market: its stock of each good and its traded total.</summary>
public class SaveMarketData
{
    public int portIndex;
    public float[] supply;
    public float traded;
}

/// <summary>A SaveableObject's place, and a boat's customization (null for an object that has none).</summary>
public class SaveObjectData
{
    public int sceneIndex;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public SaveBoatCustomizationData customization;
}

/// <summary>An item: its prefab, its id, the scene object it lies on, its place and its state.</summary>
public class SavePrefabData
{
    /// <summary>The slot in PrefabsDirectory.instance.directory.</summary>
    public int prefabIndex;

    /// <summary>SaveablePrefab.instanceId.</summary>
    public int instanceId;

    /// <summary>The scene index of the boat the item lies on, or -1 when it is on no boat.</summary>
    public int itemParentObject = -1;

    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;

    /// <summary>ShipItem.amount and ShipItem.health.</summary>
    public float amount;
    public float health;
}
