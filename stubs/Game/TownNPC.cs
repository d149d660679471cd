// Stand-in for the game's port townsfolk (Assembly-CSharp): the spawner holds the shared NPC
// template (NPCCharacterRig) and, when a world is loaded, stands a few people in the port, each a
// copy of the template with one wearable per group switched on and a material of their own
// colours.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A person standing in a port.</summary>
public class TownNPC : MonoBehaviour
{
    public string npcName;
}

public class TownNPCSpawner : MonoBehaviour
{
    public static TownNPCSpawner instance;

    /// <summary>The shared NPC template, an inactive prefab under the spawner.</summary>
    public GameObject npcTemplate;

    public readonly List<TownNPC> npcs = new List<TownNPC>();

    private static readonly Vector3 Port = new Vector3(120f, 0f, 80f);

    /// <summary>The port's people: name, female, the wearable (0-based) per group, cloth and skin colours.</summary>
    private static readonly (string Name, bool Female, (string Group, int Index)[] Parts, Color Cloth, Color Skin)[] Townsfolk =
    {
        ("Dockhand Aru", false, new[]
        {
            ("Male_Head_All_Elements", 2), ("All_01_Hair", 4), ("Male_01_Eyebrows", 1), ("Male_02_FacialHair", 3),
            ("Male_03_Torso", 6), ("Male_10_Hips", 2), ("Male_11_Leg_Right", 1), ("Male_12_Leg_Left", 1),
            ("All_09_Hips_Attachment", 0),
        }, new Color(0.25f, 0.5f, 0.25f), new Color(0.8f, 0.62f, 0.46f)),
        ("Merchant Bea", true, new[]
        {
            ("Female_Head_All_Elements", 1), ("All_01_Hair", 10), ("Female_01_Eyebrows", 0), ("HeadCoverings_Base_Hair", 1),
            ("Female_03_Torso", 11), ("Female_10_Hips", 4), ("Female_11_Leg_Right", 3), ("Female_12_Leg_Left", 3),
        }, new Color(0.45f, 0.12f, 0.14f), new Color(0.58f, 0.4f, 0.28f)),
        ("Fisher Cato", false, new[]
        {
            ("Male_Head_All_Elements", 8), ("Male_01_Eyebrows", 5), ("Male_02_FacialHair", 9), ("HeadCoverings_No_Hair", 2),
            ("Male_03_Torso", 19), ("Male_10_Hips", 7), ("Male_11_Leg_Right", 8), ("Male_12_Leg_Left", 8),
            ("All_10_Knee_Attachement_Right", 0), ("All_11_Knee_Attachement_Left", 0), ("All_04_Back_Attachment", 3),
        }, new Color(0.14f, 0.2f, 0.36f), new Color(0.96f, 0.84f, 0.74f)),
    };

    private void Awake()
    {
        instance = this;
        npcTemplate = NPCCharacterRig.BuildTemplate(transform);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A world is loaded: the port's people stand there (once; a later load keeps them).</summary>
    public static void Populate()
    {
        if (instance == null) new GameObject("townsfolk").AddComponent<TownNPCSpawner>();
        instance.SpawnPort();
    }

    private void SpawnPort()
    {
        npcs.RemoveAll(n => n == null);
        if (npcs.Count > 0) return;
        for (int i = 0; i < Townsfolk.Length; i++)
        {
            var person = Townsfolk[i];
            GameObject go = Instantiate(npcTemplate, transform);
            go.name = person.Name;
            go.transform.position = Port + new Vector3(2f * i, 0f, 0f);
            Dress(go.transform, person.Female, person.Parts);

            var material = new Material(npcTemplate.GetComponentInChildren<Renderer>(true).sharedMaterial) { name = "NPC_" + person.Name };
            material.SetColor("_Color_Primary", person.Cloth);
            material.SetColor("_Color_Skin", person.Skin);
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.sharedMaterial = material;

            TownNPC npc = go.AddComponent<TownNPC>();
            npc.npcName = person.Name;
            go.SetActive(true);
            npcs.Add(npc);
        }
    }

    /// <summary>Switches on the given wearables; the sleeves and hands match the torso.</summary>
    private static void Dress(Transform character, bool female, (string Group, int Index)[] parts)
    {
        var chosen = new Dictionary<string, int>();
        foreach (var (group, index) in parts) chosen[group] = index;
        string g = female ? "Female" : "Male";
        int torso = chosen.TryGetValue(g + "_03_Torso", out int t) ? t : 0;
        foreach (string limb in new[] { "_04_Arm_Upper_Right", "_05_Arm_Upper_Left", "_06_Arm_Lower_Right", "_07_Arm_Lower_Left", "_08_Hand_Right", "_09_Hand_Left" })
        {
            Transform group = NPCCharacterRig.FindGroup(character, g + limb);
            if (group != null && group.childCount > 0) chosen[g + limb] = torso % group.childCount;
        }
        foreach (var pair in chosen)
        {
            Transform group = NPCCharacterRig.FindGroup(character, pair.Key);
            if (group != null && pair.Value < group.childCount) group.GetChild(pair.Value).gameObject.SetActive(true);
        }
    }
}
