// Stand-in for the game's shared NPC character template (Assembly-CSharp and its art): the one
// modular character rig that every port NPC is made from. Its layout is the character pack's:
//   <template>
//     Root                      the bones: Hips, Spine_01..03, Neck, Head, Clavicle/Shoulder/Elbow/
//                               Hand _L/_R, UpperLeg/LowerLeg/Foot _L/_R
//     Modular_Characters
//       Male_Parts, Female_Parts, All_Gender_Parts, HeadCoverings
//         <group>               e.g. Male_Head_All_Elements, All_01_Hair, HeadCoverings_No_Hair
//           <group>_01, _02...  one child per wearable variant, a SkinnedMeshRenderer, all inactive
// Every wearable shares one material of the character shader with the template's colours. The art
// is missing: the renderers have no mesh.
using System.Collections.Generic;
using UnityEngine;

public static class NPCCharacterRig
{
    public const string CharacterShader = "SyntyStudios/CustomCharacter";

    /// <summary>The wearable groups, by the folder they are in, with how many variants each has.</summary>
    private static readonly (string Folder, string Group, int Count)[] Groups =
    {
        ("Male_Parts", "Male_Head_All_Elements", 22),
        ("Male_Parts", "Male_Head_No_Elements", 1),
        ("Male_Parts", "Male_01_Eyebrows", 10),
        ("Male_Parts", "Male_02_FacialHair", 18),
        ("Male_Parts", "Male_03_Torso", 29),
        ("Male_Parts", "Male_04_Arm_Upper_Right", 21),
        ("Male_Parts", "Male_05_Arm_Upper_Left", 21),
        ("Male_Parts", "Male_06_Arm_Lower_Right", 19),
        ("Male_Parts", "Male_07_Arm_Lower_Left", 19),
        ("Male_Parts", "Male_08_Hand_Right", 18),
        ("Male_Parts", "Male_09_Hand_Left", 18),
        ("Male_Parts", "Male_10_Hips", 29),
        ("Male_Parts", "Male_11_Leg_Right", 20),
        ("Male_Parts", "Male_12_Leg_Left", 20),
        ("Female_Parts", "Female_Head_All_Elements", 22),
        ("Female_Parts", "Female_Head_No_Elements", 1),
        ("Female_Parts", "Female_01_Eyebrows", 7),
        ("Female_Parts", "Female_02_FacialHair", 1),
        ("Female_Parts", "Female_03_Torso", 29),
        ("Female_Parts", "Female_04_Arm_Upper_Right", 21),
        ("Female_Parts", "Female_05_Arm_Upper_Left", 21),
        ("Female_Parts", "Female_06_Arm_Lower_Right", 19),
        ("Female_Parts", "Female_07_Arm_Lower_Left", 19),
        ("Female_Parts", "Female_08_Hand_Right", 20),
        ("Female_Parts", "Female_09_Hand_Left", 20),
        ("Female_Parts", "Female_10_Hips", 29),
        ("Female_Parts", "Female_11_Leg_Right", 20),
        ("Female_Parts", "Female_12_Leg_Left", 20),
        ("All_Gender_Parts", "All_01_Hair", 38),
        ("All_Gender_Parts", "All_02_Head_Attachment", 3),
        ("All_Gender_Parts", "All_03_Chest_Attachment", 3),
        ("All_Gender_Parts", "All_04_Back_Attachment", 15),
        ("All_Gender_Parts", "All_05_Shoulder_Attachment_Right", 21),
        ("All_Gender_Parts", "All_06_Shoulder_Attachment_Left", 21),
        ("All_Gender_Parts", "All_07_Elbow_Attachment_Right", 6),
        ("All_Gender_Parts", "All_08_Elbow_Attachment_Left", 6),
        ("All_Gender_Parts", "All_09_Hips_Attachment", 13),
        ("All_Gender_Parts", "All_10_Knee_Attachement_Right", 11),
        ("All_Gender_Parts", "All_11_Knee_Attachement_Left", 11),
        ("All_Gender_Parts", "Elf_Ear", 2),
        ("HeadCoverings", "HeadCoverings_Base_Hair", 11),
        ("HeadCoverings", "HeadCoverings_No_FacialHair", 4),
        ("HeadCoverings", "HeadCoverings_No_Hair", 13),
    };

    /// <summary>The template's colours, which a port NPC's own material changes in part.</summary>
    private static readonly (string Property, Color Value)[] TemplateColors =
    {
        ("_Color_Skin", new Color(0.84f, 0.66f, 0.52f)),
        ("_Color_Scar", new Color(0.78f, 0.5f, 0.4f)),
        ("_Color_Hair", new Color(0.25f, 0.18f, 0.12f)),
        ("_Color_Stubble", new Color(0.55f, 0.42f, 0.32f)),
        ("_Color_Primary", new Color(0.55f, 0.45f, 0.33f)),
        ("_Color_Secondary", new Color(0.75f, 0.7f, 0.6f)),
        ("_Color_Leather_Primary", new Color(0.4f, 0.28f, 0.18f)),
        ("_Color_Leather_Secondary", new Color(0.48f, 0.34f, 0.22f)),
        ("_Color_Metal_Primary", new Color(0.6f, 0.6f, 0.55f)),
        ("_Color_Metal_Secondary", new Color(0.48f, 0.48f, 0.44f)),
        ("_Color_Metal_Dark", new Color(0.25f, 0.25f, 0.23f)),
        ("_Color_BodyArt", new Color(0.2f, 0.25f, 0.45f)),
    };

    /// <summary>The template: inactive, under <paramref name="parent"/>, as a prefab in the game's assets.</summary>
    public static GameObject BuildTemplate(Transform parent)
    {
        var template = new GameObject("NPC_Character_Template");
        template.SetActive(false);
        template.transform.SetParent(parent, false);

        Transform hips = BuildBones(template.transform);

        var material = new Material(Shader.Find(CharacterShader)) { name = "NPC_Character" };
        foreach (var (property, value) in TemplateColors) material.SetColor(property, value);

        Transform parts = Child(template.transform, "Modular_Characters", Vector3.zero);
        var folders = new Dictionary<string, Transform>();
        foreach (var (folder, group, count) in Groups)
        {
            if (!folders.TryGetValue(folder, out Transform holder)) folders[folder] = holder = Child(parts, folder, Vector3.zero);
            Transform groupRoot = Child(holder, group, Vector3.zero);
            for (int i = 1; i <= count; i++)
            {
                Transform wearable = Child(groupRoot, group + "_" + i.ToString("00"), Vector3.zero);
                var renderer = wearable.gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.rootBone = hips;
                renderer.sharedMaterial = material;
                wearable.gameObject.SetActive(false);
            }
        }
        return template;
    }

    /// <summary>The group object of that name under a character, or null.</summary>
    public static Transform FindGroup(Transform character, string group)
    {
        Transform parts = character.Find("Modular_Characters");
        if (parts == null) return null;
        foreach (Transform folder in parts)
        {
            Transform found = folder.Find(group);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>The bones, standing 1.75 m tall; returns the hips, every part's root bone.</summary>
    private static Transform BuildBones(Transform character)
    {
        Transform root = Child(character, "Root", Vector3.zero);
        Transform hips = Child(root, "Hips", new Vector3(0f, 0.95f, 0f));
        Transform spine1 = Child(hips, "Spine_01", new Vector3(0f, 0.1f, 0f));
        Transform spine2 = Child(spine1, "Spine_02", new Vector3(0f, 0.15f, 0f));
        Transform spine3 = Child(spine2, "Spine_03", new Vector3(0f, 0.15f, 0f));
        Transform neck = Child(spine3, "Neck", new Vector3(0f, 0.15f, 0f));
        Child(neck, "Head", new Vector3(0f, 0.1f, 0f));
        foreach (float side in new[] { 1f, -1f })
        {
            string s = side > 0f ? "_L" : "_R";
            Transform clavicle = Child(spine3, "Clavicle" + s, new Vector3(0.05f * side, 0.1f, 0f));
            Transform shoulder = Child(clavicle, "Shoulder" + s, new Vector3(0.12f * side, 0f, 0f));
            Transform elbow = Child(shoulder, "Elbow" + s, new Vector3(0.28f * side, 0f, 0f));
            Child(elbow, "Hand" + s, new Vector3(0.25f * side, 0f, 0f));
            Transform upperLeg = Child(hips, "UpperLeg" + s, new Vector3(0.1f * side, -0.05f, 0f));
            Transform lowerLeg = Child(upperLeg, "LowerLeg" + s, new Vector3(0f, -0.42f, 0f));
            Child(lowerLeg, "Foot" + s, new Vector3(0f, -0.4f, 0f));
        }
        return hips;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.transform;
    }
}
