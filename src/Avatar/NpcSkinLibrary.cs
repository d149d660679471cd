using System;
using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Avatar
{
    /// <summary>
    /// Builds avatar models from the game's shared NPC template, the modular character rig that every
    /// port NPC is a copy of: one child per wearable variant under each part group, one material of
    /// the character shader whose <c>_Color_*</c> properties colour skin, hair, cloth, leather and
    /// metal. It also captures the world NPCs it finds (their wearables and colours), so a player can
    /// wear one of them by its <c>npc:</c> key after the port is gone.
    /// </summary>
    public static class NpcSkinLibrary
    {
        private static GameObject _template;
        private static Material _baseMaterial;
        /// <summary>Wearable variants per group of the captured template.</summary>
        private static readonly Dictionary<string, int> _groupCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<CapturedNpc> _captured = new List<CapturedNpc>();
        private static readonly HashSet<string> KnownGroups = new HashSet<string>(NpcAppearance.AllKnownGroups, StringComparer.Ordinal);
        private static readonly HashSet<string> Forbidden = new HashSet<string>(NpcAppearance.ForbiddenGroups, StringComparer.Ordinal);
        /// <summary>Scratch for ResolveActiveGroups; the library runs on the main thread only.</summary>
        private static readonly Dictionary<string, int> _chosen = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>A world NPC as it looked when captured.</summary>
        private sealed class CapturedNpc
        {
            public string Key;
            public string Name;
            /// <summary>The 0-based active wearable of each group that has one.</summary>
            public readonly Dictionary<string, int> Wearables = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>The NPC material's colour properties.</summary>
            public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        }

        /// <summary>The game's NPC template (rig and material) has been captured and is still loaded.</summary>
        public static bool CanBuild => _template != null && _baseMaterial != null;

        /// <summary>The template's material, which holds the default <c>_Color_*</c> values; null without a template.</summary>
        public static Material SharedBaseMaterial => CanBuild ? _baseMaterial : null;

        /// <summary>The captured world NPCs: their <c>npc:</c> key and name, in name order.</summary>
        public static IEnumerable<KeyValuePair<string, string>> CapturedNpcs
        {
            get
            {
                foreach (CapturedNpc npc in _captured) yield return new KeyValuePair<string, string>(npc.Key, npc.Name);
            }
        }

        /// <summary>The name of the captured NPC with that key, or null.</summary>
        public static string NameOfCaptured(string key) => FindCaptured(key)?.Name;

        /// <summary>
        /// Captures the game's NPC template and the world NPCs standing in the loaded scene. The
        /// template is looked for until one is loaded; NPCs captured earlier are kept. Logs what it
        /// newly captured unless <paramref name="log"/> is false (the studio's quiet retry each frame).
        /// </summary>
        public static void Scan(bool log = true)
        {
            bool hadTemplate = CanBuild;
            int hadNpcs = _captured.Count;
            TownNPCSpawner spawner = UnityEngine.Object.FindObjectOfType<TownNPCSpawner>();
            if (spawner != null && spawner.npcTemplate != null && spawner.npcTemplate != _template)
                CaptureTemplate(spawner.npcTemplate);
            foreach (TownNPC npc in UnityEngine.Object.FindObjectsOfType<TownNPC>())
                Capture(npc);
            _captured.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            if (!log) return;
            if (CanBuild && !hadTemplate)
                Plugin.Logger?.LogInfo("[Avatar] NPC template captured (" + _groupCounts.Count + " part groups)");
            if (_captured.Count > hadNpcs)
                Plugin.Logger?.LogInfo("[Avatar] " + _captured.Count + " world NPCs captured");
        }

        /// <summary>How many wearable variants the template's group has; 0 for a group it lacks or without a template.</summary>
        public static int GetGroupCount(string group)
        {
            if (!CanBuild || string.IsNullOrEmpty(group)) return 0;
            return _groupCounts.TryGetValue(group, out int count) ? count : 0;
        }

        /// <summary>The choices of a slot on the template: 2 for gender, else its group's variants.</summary>
        public static int GetWearableCount(int slotIndex, bool female)
        {
            if (slotIndex < 0 || slotIndex >= NpcAppearance.Slots.Length) return 0;
            if (slotIndex == 0) return 2;
            return GetGroupCount(NpcAppearance.Slots[slotIndex].GroupName(female));
        }

        /// <summary>A new model of the look, active, at the scene's root; null without a template.</summary>
        public static GameObject BuildModel(NpcAppearance appearance)
        {
            if (appearance == null || !CanBuild) return null;
            GameObject model = NewModel();
            if (!Style(model, appearance))
            {
                UnityEngine.Object.Destroy(model);
                return null;
            }
            model.SetActive(true);
            return model;
        }

        /// <summary>Puts the look on a model built here; false when the model is not one (the caller builds anew).</summary>
        public static bool TryRestyleModel(GameObject model, NpcAppearance appearance)
        {
            if (model == null || appearance == null || !CanBuild) return false;
            return Style(model, appearance);
        }

        /// <summary>
        /// A new model of a captured world NPC; a non-zero <paramref name="tintId"/> repaints its cloth
        /// so that two players wearing the same NPC tell apart. Null for an NPC not captured.
        /// </summary>
        public static GameObject BuildLegacyModel(string key, uint tintId)
        {
            CapturedNpc npc = FindCaptured(key);
            if (npc == null || !CanBuild) return null;
            GameObject model = NewModel();
            if (!StyleLegacy(model, npc, tintId))
            {
                UnityEngine.Object.Destroy(model);
                return null;
            }
            model.SetActive(true);
            return model;
        }

        public static bool TryRestyleLegacyModel(GameObject model, string key, uint tintId)
        {
            CapturedNpc npc = FindCaptured(key);
            if (model == null || npc == null || !CanBuild) return false;
            return StyleLegacy(model, npc, tintId);
        }

        /// <summary>
        /// Reads a captured NPC back into editable slots: its active wearables and, where they differ
        /// from the template's, its colours. False for keys that are not a captured NPC's.
        /// </summary>
        public static bool TryExtractAppearance(string key, out NpcAppearance appearance)
        {
            appearance = null;
            if (!NpcAppearance.IsLegacyNpcKey(key)) return false;
            CapturedNpc npc = FindCaptured(key);
            if (npc == null) return false;

            bool female = npc.Wearables.ContainsKey("Female_03_Torso") || npc.Wearables.ContainsKey("Female_Head_All_Elements");
            NpcAppearance app = NpcAppearance.Default();
            app[0] = (byte)(female ? 2 : 1);
            int torso = npc.Wearables.TryGetValue(female ? "Female_03_Torso" : "Male_03_Torso", out int t) ? t : 0;
            for (int i = 1; i < NpcAppearance.Slots.Length; i++)
            {
                NpcPartSlot slot = NpcAppearance.Slots[i];
                string group = slot.GroupName(female);
                if (string.IsNullOrEmpty(group)) continue;
                if (!npc.Wearables.TryGetValue(group, out int index))
                {
                    app[i] = (byte)(slot.AllowsNone ? 0 : 1);
                    continue;
                }
                // Hands that follow the torso, as they do on most NPCs, are not gloves.
                int count = GetGroupCount(group);
                if (slot.MatchesTorso && count > 0 && index == torso % count)
                {
                    app[i] = 0;
                    continue;
                }
                app[i] = (byte)Math.Min(255, index + 1);
            }

            for (int c = 0; c < NpcAppearance.ColorSlots.Length; c++)
            {
                string prop = NpcAppearance.ColorSlots[c].Props[0];
                if (!npc.Colors.TryGetValue(prop, out Color color)) continue;
                Rgb24 rgb = ToRgb(color);
                if (!rgb.Equals(TemplateColor(prop))) app.SetRgb(c, rgb);
            }
            if (npc.Colors.TryGetValue("_Color_Stubble", out Color stubble) && npc.Colors.TryGetValue("_Color_Skin", out Color skin)
                && ToRgb(stubble).Equals(ToRgb(skin)))
                app.Stubble = 2;
            appearance = app;
            return true;
        }

        private static CapturedNpc FindCaptured(string key)
        {
            string clean = NpcAppearance.SanitizeSelection(key);
            if (clean.Length == 0) return null;
            foreach (CapturedNpc npc in _captured)
                if (string.Equals(npc.Key, clean, StringComparison.OrdinalIgnoreCase)) return npc;
            return null;
        }

        private static void CaptureTemplate(GameObject template)
        {
            Material material = null;
            foreach (Renderer renderer in template.GetComponentsInChildren<Renderer>(true))
            {
                Material shared = renderer.sharedMaterial;
                if (shared != null && shared.HasProperty("_Color_Skin"))
                {
                    material = shared;
                    break;
                }
            }
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Transform> group in FindGroups(template.transform))
                counts[group.Key] = group.Value.childCount;
            // A rig without the shaded material or without the torso is not the character template.
            if (material == null || !counts.ContainsKey("Male_03_Torso")) return;
            _template = template;
            _baseMaterial = material;
            _groupCounts.Clear();
            foreach (KeyValuePair<string, int> pair in counts) _groupCounts[pair.Key] = pair.Value;
        }

        private static void Capture(TownNPC source)
        {
            string name = string.IsNullOrWhiteSpace(source.npcName) ? source.name : source.npcName.Trim();
            string key = NpcAppearance.SanitizeSelection(NpcAppearance.KeyPrefix + name);
            if (!NpcAppearance.IsLegacyNpcKey(key)) return;
            var npc = new CapturedNpc { Key = key, Name = name };
            Material material = null;
            foreach (KeyValuePair<string, Transform> group in FindGroups(source.transform))
            {
                for (int i = 0; i < group.Value.childCount; i++)
                {
                    Transform wearable = group.Value.GetChild(i);
                    if (!wearable.gameObject.activeSelf) continue;
                    npc.Wearables[group.Key] = i;
                    if (material == null)
                    {
                        Renderer renderer = wearable.GetComponent<Renderer>();
                        if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Color_Skin"))
                            material = renderer.sharedMaterial;
                    }
                    break;
                }
            }
            if (npc.Wearables.Count == 0) return;
            if (material != null)
                foreach (NpcColorSlot slot in NpcAppearance.ColorSlots)
                    foreach (string prop in slot.Props)
                        if (material.HasProperty(prop)) npc.Colors[prop] = material.GetColor(prop);
            _captured.RemoveAll(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
            _captured.Add(npc);
        }

        /// <summary>A copy of the template: inactive, at the scene's root, no wearable on.</summary>
        private static GameObject NewModel()
        {
            GameObject model = UnityEngine.Object.Instantiate(_template);
            model.name = "CoopNpcAvatar";
            model.transform.position = Vector3.zero;
            model.transform.rotation = Quaternion.identity;
            return model;
        }

        /// <summary>Switches on the look's wearables and gives the model material copies in its colours.</summary>
        private static bool Style(GameObject model, NpcAppearance app)
        {
            Dictionary<string, Transform> groups = FindGroups(model.transform);
            if (groups.Count == 0) return false;
            bool female = app.IsEffectiveFemale(GetGroupCount);
            app.ResolveActiveGroups(GetGroupCount, _chosen);
            foreach (KeyValuePair<string, Transform> group in groups)
                ShowWearable(group.Value, !Forbidden.Contains(group.Key) && _chosen.TryGetValue(group.Key, out int index) ? index : -1);

            ReleaseMaterials(model);
            var body = new Material(_baseMaterial) { name = "CoopNpcBody" };
            Rgb24 skin = TemplateColor("_Color_Skin");
            app.ResolveBodyShaderColors(TemplateColor, (prop, color) =>
            {
                SetColor(body, prop, color);
                if (prop == "_Color_Skin") skin = color;
            });
            OwnMaterial(model, body);

            // A paintable part with colours of its own gets a copy of the body material with them.
            var partMaterials = new Dictionary<string, Material>(StringComparer.Ordinal);
            for (int slotIndex = 1; slotIndex < NpcAppearance.Slots.Length; slotIndex++)
            {
                Material part = null;
                app.ResolvePartShaderColors(slotIndex, skin, (prop, color) =>
                {
                    if (part == null) part = new Material(body) { name = "CoopNpcPart_" + NpcAppearance.Slots[slotIndex].Key };
                    SetColor(part, prop, color);
                });
                if (part == null) continue;
                OwnMaterial(model, part);
                foreach (string group in PartGroups(slotIndex, female, app.GlovesOwnHands))
                    partMaterials[group] = part;
            }

            foreach (KeyValuePair<string, Transform> group in groups)
            {
                Material material = partMaterials.TryGetValue(group.Key, out Material part) ? part : body;
                foreach (Renderer renderer in group.Value.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterial = material;
            }
            return true;
        }

        /// <summary>Dresses the model as the captured NPC, in its colours, the cloth tinted when asked.</summary>
        private static bool StyleLegacy(GameObject model, CapturedNpc npc, uint tintId)
        {
            Dictionary<string, Transform> groups = FindGroups(model.transform);
            if (groups.Count == 0) return false;
            foreach (KeyValuePair<string, Transform> group in groups)
                ShowWearable(group.Value, npc.Wearables.TryGetValue(group.Key, out int index) ? index : -1);

            ReleaseMaterials(model);
            var material = new Material(_baseMaterial) { name = "CoopNpcLegacy" };
            foreach (KeyValuePair<string, Color> color in npc.Colors)
                if (material.HasProperty(color.Key)) material.SetColor(color.Key, color.Value);
            if (tintId != 0U)
            {
                NpcAppearance.GetCollisionClothPair(tintId, out Rgb24 primary, out Rgb24 secondary);
                SetColor(material, "_Color_Primary", primary);
                SetColor(material, "_Color_Secondary", secondary);
            }
            OwnMaterial(model, material);
            foreach (Transform group in groups.Values)
                foreach (Renderer renderer in group.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterial = material;
            return true;
        }

        /// <summary>The groups a part slot's colours cover: its own, and for the torso the sleeves and (without gloves) the hands.</summary>
        private static IEnumerable<string> PartGroups(int slotIndex, bool female, bool glovesOwnHands)
        {
            NpcPartSlot slot = NpcAppearance.Slots[slotIndex];
            string group = slot.GroupName(female);
            if (!string.IsNullOrEmpty(group)) yield return group;
            string pair = slot.PairGroupName(female);
            if (!string.IsNullOrEmpty(pair)) yield return pair;
            if (slot.Key != "torso") yield break;
            foreach (string sleeve in female ? NpcAppearance.FemaleSleeveGroups : NpcAppearance.MaleSleeveGroups)
                yield return sleeve;
            if (glovesOwnHands) yield break;
            yield return female ? "Female_08_Hand_Right" : "Male_08_Hand_Right";
            yield return female ? "Female_09_Hand_Left" : "Male_09_Hand_Left";
        }

        /// <summary>The part groups under a character, by name; the wearables inside a group are not searched.</summary>
        private static Dictionary<string, Transform> FindGroups(Transform root)
        {
            var found = new Dictionary<string, Transform>(StringComparer.Ordinal);
            CollectGroups(root, found);
            return found;
        }

        private static void CollectGroups(Transform t, Dictionary<string, Transform> found)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (KnownGroups.Contains(child.name))
                {
                    if (!found.ContainsKey(child.name)) found[child.name] = child;
                }
                else
                {
                    CollectGroups(child, found);
                }
            }
        }

        /// <summary>Switches on the 0-based wearable of a group and every other off; -1 switches all off.</summary>
        private static void ShowWearable(Transform group, int index)
        {
            for (int i = 0; i < group.childCount; i++)
            {
                GameObject wearable = group.GetChild(i).gameObject;
                bool on = i == index;
                if (wearable.activeSelf != on) wearable.SetActive(on);
            }
        }

        /// <summary>The model's material copies go with the component that owns them, at the end of the frame.</summary>
        private static void ReleaseMaterials(GameObject model)
        {
            foreach (NpcOwnedMaterial owned in model.GetComponents<NpcOwnedMaterial>())
                UnityEngine.Object.Destroy(owned);
        }

        private static void OwnMaterial(GameObject model, Material material)
        {
            NpcOwnedMaterial owned = model.AddComponent<NpcOwnedMaterial>();
            owned.Material = material;
            owned.SourceMaterial = _baseMaterial;
        }

        private static Rgb24 TemplateColor(string prop)
        {
            if (_baseMaterial == null || string.IsNullOrEmpty(prop) || !_baseMaterial.HasProperty(prop)) return default(Rgb24);
            return ToRgb(_baseMaterial.GetColor(prop));
        }

        private static Rgb24 ToRgb(Color c) => Rgb24.FromFloats(c.r, c.g, c.b);

        private static void SetColor(Material material, string prop, Rgb24 color)
        {
            if (color.IsSet && material.HasProperty(prop)) material.SetColor(prop, new Color(color.Rf, color.Gf, color.Bf, 1f));
        }
    }
}
