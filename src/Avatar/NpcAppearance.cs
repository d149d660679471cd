/*
 * Holds a player avatar as one byte per wearable slot, palette indices per color slot and optional
 * RGB overrides, and converts it to and from the semicolon-separated text inside `npc:` selection
 * keys. The static Slots and ColorSlots tables fix array lengths and wire key names; SlotByKey and
 * ColorSlotByKey are built from them for parsing. For rendering, ResolveActiveGroups turns stored
 * values into a zero-based wearable index per group using a caller callback that reports each
 * group's wearable count. The shader color resolvers push properties through a caller callback.
 * FromSeed, CreateRandom and ResolvePeerAppearance produce looks from seeds, randomness or a
 * peer's selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SailwindCoop.Avatar
{
    // Player avatar appearance built from NPC wearable groups and shader colors.
    //
    // Wire keys:
    //   `npc:auto`                     - look derived from the player's identity seed.
    //   `npc:auto|<hex seed>`          - look derived from an explicit seed.
    //   `npc:custom|slot=value;...;colorKey=index;...;stubble=n;colorKey_rgb=rrggbb;slot.colorKey=rrggbb`
    // Any other `npc:` key is a legacy parts key.
    public sealed class NpcAppearance
    {
        // ---------------------------------------------------------------
        // Wire grammar constants
        // ---------------------------------------------------------------

        public const string KeyPrefix = "npc:";
        /// <summary>
        /// Compared whole and case-insensitively in IsAutoKey after trimming; also the fallback for
        /// blank and over-long selections in SanitizeSelection and ResolvePeerAppearance.
        /// </summary>
        public const string AutoKey = "npc:auto";
        /// <summary>
        /// Followed by a hex seed of up to 16 digits; FormatAutoWireKey writes exactly 16 lowercase
        /// digits, so the key round-trips through IsAutoKey.
        /// </summary>
        public const string AutoWirePrefix = "npc:auto|";
        /// <summary>
        /// Everything after this prefix is the Serialize payload; TryParseCustomKey strips the
        /// prefix and hands the rest to Deserialize.
        /// </summary>
        public const string CustomPrefix = "npc:custom|";

        // Selections longer than this fall back to the auto key.
        public const int MaxAvatarKeyChars = 2048;

        // Number of *core* (non-accessory) slots.
        public const int CoreSlotCount = 9; // gender,head,hair,eyebrow,facialhair,headgear,torso,hips,legs

        /// <summary>
        /// Wire key for Stubble; Serialize writes it only when Stubble is nonzero, so a missing
        /// entry reads back as 0.
        /// </summary>
        private const string StubbleKey = "stubble";
        /// <summary>
        /// Appended to a color slot key for a body RGB override, e.g. `c_skin_rgb=...`; Deserialize
        /// tests for a dot before this suffix, so part keys never reach the suffix branch.
        /// </summary>
        private const string RgbSuffix = "_rgb";

        // ---------------------------------------------------------------
        // Instance fields (indexed arrays are fixed-length; lengths derive from slot/color-slot counts)
        // ---------------------------------------------------------------

        /// <summary>Stubble style, an index into StubbleNames (0 = Full, 1 = Light, 2 = None).</summary>
        public byte Stubble;

        /// <summary>
        /// Indexed value per slot in Slots (parallel).
        ///   - gender (index 0)     : 1 = Male, 2 = Female.
        ///   - every other slot     : wearable value, normalized against the group's wearable count in
        ///                            ResolveActiveGroups; 0 = none for slots that allow none.
        /// Serialize writes the slots in this order.
        /// </summary>
        public readonly byte[] Values = new byte[Slots.Length];

        /// <summary>Convenience getter for the per-slot value (0 when the index is out of range).</summary>
        public byte this[int slotIndex]
        {
            // Out-of-range reads return 0 and out-of-range writes are dropped without error.
            get => slotIndex < 0 || slotIndex >= Values.Length ? (byte)0 : Values[slotIndex];
            set { if (slotIndex >= 0 && slotIndex < Values.Length) Values[slotIndex] = value; }
        }

        /// <summary>
        /// Indexed application color per color slot in ColorSlots (parallel).
        /// 0 = inherit (the resolve step falls back to the template prop color).
        /// 1..n = palette index, mapped via ColorSlot.Palette.Color.
        /// </summary>
        public readonly byte[] Colors = new byte[ColorSlots.Length];

        /// <summary>
        /// Direct body RGB overrides, indexed parallel to ColorSlots. Unset entries fall back to Colors.
        /// </summary>
        public readonly Rgb24[] BodyRgb = new Rgb24[ColorSlots.Length];

        /// <summary>
        /// Sparse per-slot-per-colorSlot overrides keyed by PartIndex (slotIndex * ColorSlots.Length + colorSlot).
        /// Only paintable slots and per-part color slots accept overrides.
        /// </summary>
        public readonly Rgb24[] PartRgb = new Rgb24[Slots.Length * ColorSlots.Length];

        /// <summary>
        /// Starts as male (gender 1) with wearable value 1 for head, eyebrows, torso, hips and
        /// legs; hair, facial hair, headgear and every accessory slot stay 0, all colors stay 0
        /// (inherit) and no RGB override is set.
        /// </summary>
        public NpcAppearance()
        {
            Values[0] = 1;
            Values[1] = 1;
            Values[3] = 1;
            Values[6] = 1;
            Values[7] = 1;
            Values[8] = 1;
        }

        /// <summary>
        /// Returns a fresh instance on each call, so Deserialize and the builders can mutate the
        /// result freely.
        /// </summary>
        public static NpcAppearance Default()
        {
            return new NpcAppearance();
        }

        public NpcAppearance Clone()
        {
            // The constructor defaults written here are overwritten by the copies below; Rgb24 is
            // a value type (it is used as Rgb24?), so the copied override arrays share no state
            // with the original.
            NpcAppearance copy = new NpcAppearance { Stubble = Stubble };
            Array.Copy(Values, copy.Values, Values.Length);
            Array.Copy(Colors, copy.Colors, Colors.Length);
            Array.Copy(BodyRgb, copy.BodyRgb, BodyRgb.Length);
            Array.Copy(PartRgb, copy.PartRgb, PartRgb.Length);
            return copy;
        }

        /// <summary>
        /// Reads the raw gender value only; ResolveActiveGroups goes through IsEffectiveFemale,
        /// which also requires the female groups to exist.
        /// </summary>
        public bool IsFemale => Values[0] == 2;

        public byte GetColor(int colorSlot)
        {
            // Out-of-range slots read as 0, the same as inherit.
            if (colorSlot < 0 || colorSlot >= Colors.Length) return 0;
            return Colors[colorSlot];
        }

        public void SetColor(int colorSlot, byte paletteIndex)
        {
            if (colorSlot < 0 || colorSlot >= Colors.Length) return;
            Colors[colorSlot] = paletteIndex;
        }

        /// <summary>
        /// Reports a body override only when the stored value IsSet; entries holding
        /// default(Rgb24), as after ClearAllColors, read as absent.
        /// </summary>
        public bool TryGetRgb(int colorSlot, out Rgb24 color)
        {
            if (colorSlot >= 0 && colorSlot < BodyRgb.Length && BodyRgb[colorSlot].IsSet)
            {
                color = BodyRgb[colorSlot];
                return true;
            }
            color = default(Rgb24);
            return false;
        }

        /// <summary>
        /// Stores a body override and, when it IsSet, also moves Colors to the nearest palette
        /// entry so anything reading only palette indices still gets a close color. Passing null
        /// stores default(Rgb24) and leaves the palette index unchanged.
        /// </summary>
        public void SetRgb(int colorSlot, Rgb24? color)
        {
            if (colorSlot < 0 || colorSlot >= ColorSlots.Length) return;
            BodyRgb[colorSlot] = color.GetValueOrDefault();
            if (color.HasValue && color.Value.IsSet)
            {
                Colors[colorSlot] = (byte)NearestPaletteIndex(colorSlot, color.Value);
            }
        }

        /// <summary>
        /// Stores the override without touching Colors; Deserialize uses this so the palette index
        /// written in the same key keeps its serialized value whatever the entry order.
        /// </summary>
        public void SetRgbRaw(int colorSlot, Rgb24? color)
        {
            if (colorSlot < 0 || colorSlot >= ColorSlots.Length) return;
            BodyRgb[colorSlot] = color.GetValueOrDefault();
        }

        /// <summary>
        /// PartIndex returns -1 for out-of-range arguments, which reads as no override.
        /// </summary>
        public bool TryGetPartRgb(int slotIndex, int colorSlot, out Rgb24 color)
        {
            int index = PartIndex(slotIndex, colorSlot);
            if (index >= 0 && PartRgb[index].IsSet)
            {
                color = PartRgb[index];
                return true;
            }
            color = default(Rgb24);
            return false;
        }

        /// <summary>
        /// Silently ignores overrides for slots that are not Paintable or color slots that are not
        /// PerPart, so Deserialize drops such entries. Null clears the entry by writing
        /// default(Rgb24).
        /// </summary>
        public void SetPartRgb(int slotIndex, int colorSlot, Rgb24? color)
        {
            if (slotIndex < 0 || slotIndex >= Slots.Length || colorSlot < 0 || colorSlot >= ColorSlots.Length) return;
            if (!Slots[slotIndex].Paintable || !ColorSlots[colorSlot].PerPart) return;
            int index = PartIndex(slotIndex, colorSlot);
            if (index >= 0)
            {
                PartRgb[index] = color.GetValueOrDefault();
            }
        }

        /// <summary>
        /// True when any color slot of a Paintable slot holds a set override; GlovesOwnHands uses
        /// this for slot 16.
        /// </summary>
        public bool HasPartColors(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= Slots.Length || !Slots[slotIndex].Paintable) return false;
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                if (PartRgb[slotIndex * ColorSlots.Length + i].IsSet) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike HasPartColors this does not check Paintable; it clears all ColorSlots.Length
        /// entries of the slot's row.
        /// </summary>
        public void ClearPartColors(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= Slots.Length) return;
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                PartRgb[slotIndex * ColorSlots.Length + i] = default(Rgb24);
            }
        }

        /// <summary>
        /// Resets palette indices, body and part overrides, and Stubble to 0 (Full), but keeps all
        /// wearable Values.
        /// </summary>
        public void ClearAllColors()
        {
            Array.Clear(Colors, 0, Colors.Length);
            Array.Clear(BodyRgb, 0, BodyRgb.Length);
            Array.Clear(PartRgb, 0, PartRgb.Length);
            Stubble = 0;
        }

        /// <summary>
        /// Row-major layout with one row of ColorSlots.Length entries per slot. With the six color
        /// slots, slot 6 and color slot 3 give 6 * 6 + 3 = 39. Returns -1 when either index is out
        /// of range.
        /// </summary>
        public static int PartIndex(int slotIndex, int colorSlot)
        {
            if (slotIndex < 0 || slotIndex >= Slots.Length || colorSlot < 0 || colorSlot >= ColorSlots.Length) return -1;
            return slotIndex * ColorSlots.Length + colorSlot;
        }

        /// <summary>
        /// Exact, case-sensitive lookup in SlotByKey (ordinal comparer); null, empty and unknown
        /// keys give -1.
        /// </summary>
        public static int IndexOfSlot(string key)
        {
            int index;
            if (string.IsNullOrEmpty(key) || !SlotByKey.TryGetValue(key, out index)) return -1;
            return index;
        }

        /// <summary>
        /// Same rules as IndexOfSlot, against ColorSlotByKey.
        /// </summary>
        public static int IndexOfColorSlot(string key)
        {
            int index;
            if (string.IsNullOrEmpty(key) || !ColorSlotByKey.TryGetValue(key, out index)) return -1;
            return index;
        }

        /// <summary>
        /// Linear scan for the smallest squared distance; the result is 1-based to match Colors,
        /// where 0 means inherit. Ties keep the earlier entry because the comparison is strict.
        /// Returns 0 for an out-of-range slot or an empty palette.
        /// </summary>
        public static int NearestPaletteIndex(int colorSlot, Rgb24 c)
        {
            if (colorSlot < 0 || colorSlot >= ColorSlots.Length) return 0;
            NpcColorOption[] palette = ColorSlots[colorSlot].Palette;
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < palette.Length; i++)
            {
                float distance = c.DistanceSq(palette[i].Color);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i + 1;
                }
            }
            return best;
        }

        /// <summary>
        /// Wraps any stored value into the valid range for a group with count wearables: 0..count
        /// when the slot AllowsNone, otherwise 1..count. Example: count 38 with none allowed gives
        /// range 39, so 39 wraps to 0 and 40 to 1; count 22 without none gives range 22, so 23
        /// wraps to 1 and 0 wraps to 22. Returns 0 for a bad slot or non-positive count.
        /// </summary>
        public static byte NormalizeValue(int slotIndex, int count, int value)
        {
            if (slotIndex < 0 || slotIndex >= Slots.Length || count <= 0) return 0;
            int min = Slots[slotIndex].AllowsNone ? 0 : 1;
            int range = count + 1 - min;
            if (range <= 0) return (byte)min;
            int offset = (value - min) % range;
            // The C# remainder keeps the sign of the dividend, so values below min give a negative
            // offset that this shifts back into range.
            if (offset < 0) offset += range;
            return (byte)(offset + min);
        }

        /// <summary>
        /// Gender always has two choices; other slots use the hard-coded count of the group
        /// GroupName picks for the given sex, or 0 when the name is not listed.
        /// </summary>
        public static int GetFallbackWearableCount(int slotIndex, bool isFemale)
        {
            if (slotIndex < 0 || slotIndex >= Slots.Length) return 0;
            if (slotIndex == 0) return 2;
            return GetFallbackGroupCount(Slots[slotIndex].GroupName(isFemale));
        }

        /// <summary>
        /// Fixed wearable counts per group name, matched exactly and case-sensitively; null, empty
        /// and unlisted names give 0.
        /// </summary>
        public static int GetFallbackGroupCount(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return 0;
            switch (groupName)
            {
                case "Male_Head_All_Elements":
                case "Female_Head_All_Elements":
                    return 22;
                case "All_01_Hair":
                    return 38;
                case "Male_01_Eyebrows":
                    return 10;
                case "Female_01_Eyebrows":
                    return 7;
                case "Male_02_FacialHair":
                    return 18;
                case "HeadCoverings_Base_Hair":
                    return 11;
                case "Male_03_Torso":
                case "Female_03_Torso":
                    return 29;
                case "Male_05_Arm_Upper_Left":
                case "Female_05_Arm_Upper_Left":
                case "Male_04_Arm_Upper_Right":
                case "Female_04_Arm_Upper_Right":
                    return 21;
                case "Male_07_Arm_Lower_Left":
                case "Female_07_Arm_Lower_Left":
                case "Male_06_Arm_Lower_Right":
                case "Female_06_Arm_Lower_Right":
                    return 19;
                case "Male_08_Hand_Right":
                case "Male_09_Hand_Left":
                    return 18;
                case "Female_08_Hand_Right":
                case "Female_09_Hand_Left":
                    return 20;
                case "Male_10_Hips":
                case "Female_10_Hips":
                    return 29;
                case "Male_12_Leg_Left":
                case "Female_12_Leg_Left":
                case "Male_11_Leg_Right":
                case "Female_11_Leg_Right":
                    return 20;
                case "HeadCoverings_No_Hair":
                    return 13;
                case "HeadCoverings_No_FacialHair":
                    return 4;
                case "All_04_Back_Attachment":
                    return 15;
                case "All_05_Shoulder_Attachment_Right":
                case "All_06_Shoulder_Attachment_Left":
                    return 21;
                case "All_07_Elbow_Attachment_Right":
                case "All_08_Elbow_Attachment_Left":
                    return 6;
                case "All_09_Hips_Attachment":
                    return 13;
                case "All_10_Knee_Attachement_Right":
                case "All_11_Knee_Attachement_Left":
                    return 11;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Female groups are used only when the stored gender is 2 and the callback reports
        /// wearables for both the female torso and the female head group; otherwise the male groups
        /// are used even for a stored female.
        /// </summary>
        public bool IsEffectiveFemale(Func<string, int> groupWearableCount)
        {
            if (!IsFemale || groupWearableCount == null) return false;
            return groupWearableCount("Female_03_Torso") > 0 && groupWearableCount("Female_Head_All_Elements") > 0;
        }

        /// <summary>
        /// Fills outChosenZeroBasedIndex with the chosen wearable per group. Sleeves follow the torso
        /// choice; hands follow it too unless gloves own them.
        /// </summary>
        public void ResolveActiveGroups(Func<string, int> groupWearableCount, Dictionary<string, int> outChosenZeroBasedIndex)
        {
            // Returns without clearing the dictionary when either argument is null.
            if (groupWearableCount == null || outChosenZeroBasedIndex == null) return;
            outChosenZeroBasedIndex.Clear();
            bool female = IsEffectiveFemale(groupWearableCount);
            int torsoIndex = 0;
            bool rightHandTaken = false;
            bool leftHandTaken = false;

            // Starts at 1 because gender (slot 0) has no wearable group.
            for (int slotIndex = 1; slotIndex < Slots.Length; slotIndex++)
            {
                NpcPartSlot slot = Slots[slotIndex];
                string group = slot.GroupName(female);
                if (string.IsNullOrEmpty(group)) continue;
                int count = groupWearableCount(group);
                // Groups the callback reports as empty are skipped, so they never appear in the
                // output.
                if (count <= 0) continue;
                int value = NormalizeValue(slotIndex, count, Values[slotIndex]);
                // Zero survives NormalizeValue only for slots that allow none; such a slot
                // contributes no group.
                if (value == 0 && (slot.MatchesTorso || slot.AllowsNone)) continue;

                // value lies in 1..count after NormalizeValue, so this maps it to a zero-based
                // index; e.g. value 5 with count 22 chooses 4.
                int chosen = (value - 1) % count;
                outChosenZeroBasedIndex[group] = chosen;
                if (slot.Key == "torso") torsoIndex = chosen;
                // A MatchesTorso slot that got a wearable now owns the right hand, so the
                // torso-driven hand fallback below skips it.
                if (slot.MatchesTorso) rightHandTaken = true;

                string pairGroup = slot.PairGroupName(female);
                if (!string.IsNullOrEmpty(pairGroup))
                {
                    int pairCount = groupWearableCount(pairGroup);
                    if (pairCount > 0)
                    {
                        // The paired group reuses the same value wrapped by its own count; with
                        // count 20 on this side and 18 on the pair, value 20 picks 19 and 1.
                        outChosenZeroBasedIndex[pairGroup] = (value - 1) % pairCount;
                        if (slot.MatchesTorso) leftHandTaken = true;
                    }
                }
            }

            // Runs after the loop so a hood chosen at slot 9 removes the hair and headgear groups
            // set earlier at slots 2 and 5.
            if (outChosenZeroBasedIndex.ContainsKey("HeadCoverings_No_Hair"))
            {
                outChosenZeroBasedIndex.Remove("All_01_Hair");
                outChosenZeroBasedIndex.Remove("HeadCoverings_Base_Hair");
            }
            // A face cover likewise hides the facial hair chosen at slot 4.
            if (outChosenZeroBasedIndex.ContainsKey("HeadCoverings_No_FacialHair"))
            {
                outChosenZeroBasedIndex.Remove("Male_02_FacialHair");
            }

            // Each sleeve group takes the torso's zero-based index modulo its own count; if no
            // torso was chosen, torsoIndex stays 0.
            string[] sleeves = female ? FemaleSleeveGroups : MaleSleeveGroups;
            for (int i = 0; i < sleeves.Length; i++)
            {
                int count = groupWearableCount(sleeves[i]);
                if (count > 0)
                {
                    outChosenZeroBasedIndex[sleeves[i]] = Math.Abs(torsoIndex) % count;
                }
            }

            // Hands fall back to the torso index only when no MatchesTorso slot placed them; a
            // right-hand choice from such a slot is kept.
            if (!rightHandTaken)
            {
                string group = female ? "Female_08_Hand_Right" : "Male_08_Hand_Right";
                int count = groupWearableCount(group);
                if (count > 0)
                {
                    outChosenZeroBasedIndex[group] = Math.Abs(torsoIndex) % count;
                }
            }
            // The left hand is decided separately because the pair group can be empty even when
            // the right side was set.
            if (!leftHandTaken)
            {
                string group = female ? "Female_09_Hand_Left" : "Male_09_Hand_Left";
                int count = groupWearableCount(group);
                if (count > 0)
                {
                    outChosenZeroBasedIndex[group] = Math.Abs(torsoIndex) % count;
                }
            }
        }

        /// <summary>
        /// Priority: a set body RGB override, then a palette index within 1..palette length, then
        /// the template color of the slot's first property. A palette index past the end, such as
        /// 200 read from a key, falls through to the template. Returns default(Rgb24) for a bad
        /// slot or a null templateColor.
        /// </summary>
        public Rgb24 EffectiveBodyColor(int colorSlot, Func<string, Rgb24> templateColor)
        {
            if (colorSlot < 0 || colorSlot >= ColorSlots.Length) return default(Rgb24);
            Rgb24 rgb;
            if (TryGetRgb(colorSlot, out rgb)) return rgb;
            int paletteIndex = GetColor(colorSlot);
            NpcColorOption[] palette = ColorSlots[colorSlot].Palette;
            if (paletteIndex > 0 && paletteIndex <= palette.Length) return palette[paletteIndex - 1].Color;
            string prop = ColorSlots[colorSlot].Props[0];
            if (templateColor == null) return default(Rgb24);
            return templateColor(prop);
        }

        /// <summary>
        /// Emits shader properties for every color slot through put. A slot with an override or an
        /// in-range, set palette color is expanded by its Expand delegate; otherwise each property
        /// whose template color IsSet passes through unchanged. skin and effectiveStubble track
        /// what was last emitted so the final stubble adjustment blends against the colors actually
        /// applied.
        /// </summary>
        public void ResolveBodyShaderColors(Func<string, Rgb24> templateColor, Action<string, Rgb24> put)
        {
            if (put == null) return;
            // Seeded from the template so the hair expansion and the stubble blend have a skin
            // color even when the skin slot is not customized.
            Rgb24 skin = templateColor == null ? default(Rgb24) : templateColor("_Color_Skin");
            Rgb24 effectiveStubble = templateColor == null ? default(Rgb24) : templateColor("_Color_Stubble");

            for (int i = 0; i < ColorSlots.Length; i++)
            {
                NpcColorSlot slot = ColorSlots[i];
                Rgb24 color;
                bool chosen = TryGetRgb(i, out color);
                if (!chosen)
                {
                    int paletteIndex = GetColor(i);
                    if (paletteIndex > 0 && paletteIndex <= slot.Palette.Length)
                    {
                        color = slot.Palette[paletteIndex - 1].Color;
                        chosen = color.IsSet;
                    }
                }

                if (chosen)
                {
                    // ColorSlots keeps skin at index 0, so the chosen skin is known before the
                    // hair slot's expansion blends stubble toward it.
                    if (i == 0) skin = color;
                    // The wrapper records the stubble color the expansion produced before
                    // forwarding each property.
                    slot.Expand(color, skin, (prop, col) =>
                    {
                        if (prop == "_Color_Stubble") effectiveStubble = col;
                        put(prop, col);
                    });
                    continue;
                }

                for (int p = 0; p < slot.Props.Length; p++)
                {
                    string prop = slot.Props[p];
                    Rgb24 template = templateColor == null ? default(Rgb24) : templateColor(prop);
                    if (!template.IsSet) continue;
                    if (prop == "_Color_Skin") skin = template;
                    if (prop == "_Color_Stubble") effectiveStubble = template;
                    put(prop, template);
                }
            }

            // Stubble 0 (Full) keeps the emitted stubble color; 1 (Light) emits
            // Rgb24.Lerp(effectiveStubble, skin, 0.6f); 2 or more (None) emits the skin color
            // itself. This puts _Color_Stubble a second time after the loop, so a put that
            // overwrites keeps this value.
            if (Stubble > 0 && skin.IsSet && effectiveStubble.IsSet)
            {
                Rgb24 stubble = Stubble >= 2 ? skin : Rgb24.Lerp(effectiveStubble, skin, 0.6f);
                put("_Color_Stubble", stubble);
            }
        }

        /// <summary>
        /// Emits only PerPart color slots holding a set override for this slot; other properties
        /// are left to the body colors. bodySkin feeds expansions that derive from skin. Returns
        /// whether anything was emitted, and false for a null put or a bad or non-paintable slot.
        /// </summary>
        public bool ResolvePartShaderColors(int slotIndex, Rgb24 bodySkin, Action<string, Rgb24> put)
        {
            if (put == null || slotIndex < 0 || slotIndex >= Slots.Length || !Slots[slotIndex].Paintable) return false;
            bool any = false;
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                Rgb24 color;
                if (ColorSlots[i].PerPart && TryGetPartRgb(slotIndex, i, out color))
                {
                    any = true;
                    ColorSlots[i].Expand(color, bodySkin, put);
                }
            }
            return any;
        }

        /// <summary>
        /// Index 16 is the gloves slot in Slots; either a glove wearable or any glove part color
        /// counts.
        /// </summary>
        public bool GlovesOwnHands => Values[16] != 0 || HasPartColors(16);

        // ---------------------------------------------------------------
        // Serialization
        // ---------------------------------------------------------------

        public string Serialize()
        {
            // Order: every slot as key=value in Slots order, every color slot's palette index,
            // stubble if nonzero, body overrides as key_rgb=hex, then part overrides as
            // slot.color=hex. The default appearance starts
            // `gender=1;head=1;hair=0;eyebrow=1;...`. Deserialize does not depend on this order.
            StringBuilder sb = new StringBuilder(192);
            for (int i = 0; i < Slots.Length; i++)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Slots[i].Key).Append('=').Append(Values[i]);
            }
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                sb.Append(';').Append(ColorSlots[i].Key).Append('=').Append(Colors[i]);
            }
            if (Stubble != 0)
            {
                sb.Append(';').Append(StubbleKey).Append('=').Append(Stubble);
            }
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                Rgb24 rgb;
                if (TryGetRgb(i, out rgb))
                {
                    sb.Append(';').Append(ColorSlots[i].Key).Append(RgbSuffix).Append('=').Append(rgb.ToHex());
                }
            }
            for (int slotIndex = 0; slotIndex < Slots.Length; slotIndex++)
            {
                for (int colorSlot = 0; colorSlot < ColorSlots.Length; colorSlot++)
                {
                    Rgb24 rgb;
                    if (TryGetPartRgb(slotIndex, colorSlot, out rgb))
                    {
                        sb.Append(';').Append(Slots[slotIndex].Key).Append('.').Append(ColorSlots[colorSlot].Key).Append('=').Append(rgb.ToHex());
                    }
                }
            }
            return sb.ToString();
        }

        public string ToCustomKey()
        {
            return CustomPrefix + Serialize();
        }

        public static NpcAppearance Deserialize(string data)
        {
            // Starting from Default means keys absent from data keep the constructor values;
            // entries apply in turn, so a later duplicate wins. Any exception discards partial
            // results and yields a fresh default.
            NpcAppearance result = Default();
            if (string.IsNullOrWhiteSpace(data)) return result;
            try
            {
                foreach (string entry in data.Split(';'))
                {
                    if (string.IsNullOrEmpty(entry)) continue;
                    int eq = entry.IndexOf('=');
                    // Skips entries with no '=', with '=' first (empty key) or with '=' as the
                    // last character.
                    if (eq <= 0 || eq >= entry.Length - 1) continue;
                    string key = entry.Substring(0, eq).Trim();
                    string value = entry.Substring(eq + 1).Trim();
                    // A dot marks a part override such as `torso.c_primary=...`; it is checked
                    // before the _rgb suffix.
                    int dot = key.IndexOf('.');
                    if (dot > 0)
                    {
                        int slotIndex = IndexOfSlot(key.Substring(0, dot));
                        int colorSlot = IndexOfColorSlot(key.Substring(dot + 1));
                        Rgb24 rgb;
                        if (slotIndex >= 0 && colorSlot >= 0 && Rgb24.TryParseHex(value, out rgb))
                        {
                            // SetPartRgb drops pairs whose slot is not Paintable or whose color
                            // slot is not PerPart.
                            result.SetPartRgb(slotIndex, colorSlot, rgb);
                        }
                    }
                    else if (key.EndsWith(RgbSuffix, StringComparison.Ordinal))
                    {
                        int colorSlot = IndexOfColorSlot(key.Substring(0, key.Length - RgbSuffix.Length));
                        Rgb24 rgb;
                        if (colorSlot >= 0 && Rgb24.TryParseHex(value, out rgb))
                        {
                            result.SetRgbRaw(colorSlot, rgb);
                        }
                    }
                    else
                    {
                        int number;
                        // Everything else must be a decimal integer in invariant culture;
                        // unparseable values and unknown keys are skipped.
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) continue;
                        if (key == StubbleKey)
                        {
                            // Clamped to 0..2 from StubbleNames, so `stubble=9` reads as 2 (None).
                            result.Stubble = (byte)ClampInt(number, 0, StubbleNames.Length - 1);
                            continue;
                        }
                        int colorSlot = IndexOfColorSlot(key);
                        if (colorSlot >= 0)
                        {
                            // Clamped to the byte range only; a palette index past the palette end
                            // is kept and later treated like inherit by the resolve steps.
                            result.SetColor(colorSlot, (byte)ClampInt(number, 0, 255));
                            continue;
                        }
                        int slotIndex = IndexOfSlot(key);
                        if (slotIndex >= 0)
                        {
                            // Clamped to 0..255 here; wrapping to the real wearable count happens
                            // later in NormalizeValue. For gender, any stored value other than 2
                            // reads as male in IsFemale.
                            result[slotIndex] = (byte)ClampInt(number, 0, 255);
                        }
                    }
                }
            }
            catch
            {
                return Default();
            }
            return result;
        }

        // ---------------------------------------------------------------
        // Selection keys
        // ---------------------------------------------------------------

        public static bool IsNpcKey(string selection)
        {
            // Case-insensitive prefix test on the raw string; unlike IsAutoKey it does not trim,
            // so leading spaces make it false.
            return !string.IsNullOrEmpty(selection) && selection.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCustomKey(string selection)
        {
            // Case-insensitive like IsNpcKey, although the payload itself is parsed
            // case-sensitively by Deserialize.
            return !string.IsNullOrEmpty(selection) && selection.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for `npc:auto` and for anything starting `npc:auto|`, after trimming and
        /// case-insensitively. hasExplicitSeed is set only when the suffix parses as nonzero hex; a
        /// bad, over-long (more than 16 digits) or zero suffix still counts as auto, with seed 0
        /// and no explicit seed.
        /// </summary>
        public static bool IsAutoKey(string selection, out ulong seed, out bool hasExplicitSeed)
        {
            seed = 0UL;
            hasExplicitSeed = false;
            if (string.IsNullOrWhiteSpace(selection)) return false;
            string trimmed = selection.Trim();
            if (string.Equals(trimmed, AutoKey, StringComparison.OrdinalIgnoreCase)) return true;
            if (!trimmed.StartsWith(AutoWirePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            ulong parsed;
            if (ulong.TryParse(trimmed.Substring(AutoWirePrefix.Length).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed) && parsed != 0UL)
            {
                seed = parsed;
                hasExplicitSeed = true;
            }
            return true;
        }

        public static bool IsLegacyNpcKey(string selection)
        {
            ulong seed;
            bool hasExplicitSeed;
            // Any `npc:` key that is neither custom nor auto, e.g. `npc:automatic`, which fails
            // both the exact auto match and the `npc:auto|` prefix.
            return IsNpcKey(selection) && !IsCustomKey(selection) && !IsAutoKey(selection, out seed, out hasExplicitSeed);
        }

        /// <summary>
        /// Returns true for any custom-prefixed key, even when the payload is empty or garbled, in
        /// which case appearance is the default.
        /// </summary>
        public static bool TryParseCustomKey(string selection, out NpcAppearance appearance)
        {
            appearance = null;
            if (!IsCustomKey(selection)) return false;
            appearance = Deserialize(selection.Substring(CustomPrefix.Length));
            return true;
        }

        /// <summary>
        /// Removes control characters and trims; whitespace-only input or input that becomes empty
        /// gives an empty string, and a cleaned result over MaxAvatarKeyChars is replaced by
        /// AutoKey rather than truncated.
        /// </summary>
        public static string SanitizeSelection(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            StringBuilder sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (!char.IsControl(ch)) sb.Append(ch);
            }
            string cleaned = sb.ToString().Trim();
            if (cleaned.Length == 0) return "";
            if (cleaned.Length > MaxAvatarKeyChars) return AutoKey;
            return cleaned;
        }

        // ---------------------------------------------------------------
        // Seeds and random looks
        // ---------------------------------------------------------------

        public static ulong ComputeIdentitySeed(string playerGuid, string playerName)
        {
            // Null parts count as empty; the '|' keeps ("ab", "c") and ("a", "bc") apart.
            string identity = (playerGuid ?? "").Trim() + "|" + (playerName ?? "").Trim();
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < identity.Length; i++)
            {
                char ch = identity[i];
                hash ^= (byte)(ch & 255);
                hash *= 1099511628211UL;
                hash ^= (byte)(ch >> 8);
                hash *= 1099511628211UL;
            }
            // Zero is replaced by a fixed nonzero value, the same one FromSeed substitutes for a
            // zero seed.
            return hash != 0UL ? hash : 11400714819323198485UL;
        }

        public static string FormatAutoWireKey(string playerGuid, string playerName)
        {
            // x16 pads to 16 lowercase hex digits.
            return AutoWirePrefix + ComputeIdentitySeed(playerGuid, playerName).ToString("x16", CultureInfo.InvariantCulture);
        }

        public static ulong MixCollisionSeed(ulong baseSeed, uint netId)
        {
            // netId + 1UL is evaluated as ulong, so uint.MaxValue does not wrap to 0 and net id 0
            // still changes the seed.
            ulong x = baseSeed ^ (11400714819323198485UL * (netId + 1UL));
            // Two xor-shift-multiply rounds and a final xor-shift spread the change across all
            // bits; a zero result is replaced by a fixed nonzero value.
            x = (x ^ (x >> 30)) * 13787848793156543929UL;
            x = (x ^ (x >> 27)) * 10723151780598845931UL;
            x ^= x >> 31;
            return x != 0UL ? x : 15485907386658061715UL;
        }

        /// <summary>
        /// Deterministic look: the same seed always gives the same values. Gender stays 1 unless
        /// randomizeGender; core slots 1..8 get values 1..250 that NormalizeValue later wraps per
        /// group, and hair, facial hair and headgear can be 0 (none). Only the first five color
        /// slots get palette indices, so the metal slot stays 0 (inherit).
        /// </summary>
        public static NpcAppearance FromSeed(ulong seed, bool randomizeGender = false)
        {
            NpcAppearance result = Default();
            if (seed == 0UL) seed = 11400714819323198485UL;
            if (randomizeGender)
            {
                ulong h = StepHash(seed, 0);
                result[0] = (byte)(1 + (int)(h % 2UL));
            }
            // Each slot uses its own StepHash index, so changing one slot's rule does not shift
            // the others.
            for (int i = 1; i < CoreSlotCount && i < Slots.Length; i++)
            {
                ulong h = StepHash(seed, i);
                if (i == 2)
                {
                    // Hair is none when h % 20 is 0, 1 or 2, three chances in twenty; otherwise
                    // the pick uses h >> 5 so it does not reuse the low bits that decided none. If
                    // (h >> 5) % 250 is 37 the value is 38.
                    result[i] = h % 20UL < 3UL ? (byte)0 : (byte)(1 + (int)((h >> 5) % 250UL));
                }
                else if (i == 4)
                {
                    // Facial hair is none when h % 10 is below 4, four chances in ten; the pick
                    // then comes from h >> 4.
                    result[i] = h % 10UL < 4UL ? (byte)0 : (byte)(1 + (int)((h >> 4) % 250UL));
                }
                else if (i == 5)
                {
                    // Headgear uses the same four-in-ten rule as facial hair, but with its own
                    // hash index.
                    result[i] = h % 10UL < 4UL ? (byte)0 : (byte)(1 + (int)((h >> 4) % 250UL));
                }
                else
                {
                    result[i] = (byte)(1 + (int)(h % 250UL));
                }
            }
            for (int i = 0; i < 5 && i < ColorSlots.Length; i++)
            {
                // The seed is xored with another constant and the index offset by 17, so color
                // hashes differ from slot hashes at the same i.
                ulong h = StepHash(seed ^ 11936128518282651045UL, i + 17);
                // 1 + h % palette length gives a 1-based index; with the eight-entry skin palette
                // a remainder of 7 gives 8.
                result.SetColor(i, (byte)(1 + (int)(h % (ulong)ColorSlots[i].Palette.Length)));
            }
            // Index 41 keeps the stubble hash apart from the slot and color hashes; the remainder
            // is 0, 1 or 2.
            result.Stubble = (byte)(StepHash(seed, 41) % (ulong)StubbleNames.Length);
            return result;
        }

        public static NpcAppearance CreateRandom(Random rng, bool keepGender, byte currentGender)
        {
            // A null rng gets a new Random, so results are then not reproducible.
            if (rng == null) rng = new Random();
            NpcAppearance result = Default();
            // With keepGender, a current gender of 2 stays female and any other value becomes
            // male.
            result[0] = keepGender ? (byte)(currentGender == 2 ? 2 : 1) : (byte)(1 + rng.Next(2));
            for (int i = 1; i < CoreSlotCount && i < Slots.Length; i++)
            {
                // NextDouble is drawn only for slots 2, 4 and 5 because && short-circuits, so with
                // a seeded Random the draw sequence stays fixed. Hair is none with chance 0.15,
                // facial hair 0.4, headgear 0.35.
                if (i == 2 && rng.NextDouble() < 0.15)
                {
                    result[i] = 0;
                }
                else if (i == 4 && rng.NextDouble() < 0.4)
                {
                    result[i] = 0;
                }
                else if (i == 5 && rng.NextDouble() < 0.35)
                {
                    result[i] = 0;
                }
                else
                {
                    result[i] = (byte)(1 + rng.Next(250));
                }
            }
            // Indices 15, 11 and 16 are belt, back and gloves in Slots; each is added
            // independently with the stated chance, which FromSeed never does.
            if (rng.NextDouble() < 0.45) result[15] = (byte)(1 + rng.Next(250));
            if (rng.NextDouble() < 0.25) result[11] = (byte)(1 + rng.Next(250));
            if (rng.NextDouble() < 0.25) result[16] = (byte)(1 + rng.Next(250));
            // Unlike FromSeed, every color slot including metal gets a 1-based palette index.
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                result.SetColor(i, (byte)(1 + rng.Next(ColorSlots[i].Palette.Length)));
            }
            // Uniform over the three stubble styles.
            result.Stubble = (byte)rng.Next(StubbleNames.Length);
            return result;
        }

        /// <summary>
        /// Maps a tint id to one of ten fixed cloth color pairs. Id 0 is treated like 1, and ids
        /// wrap every ten: tint 3 gives index 2, whose primary 11 and secondary 10 are the 1-based
        /// ClothPalette entries Forest and Mustard; tint 13 gives the same pair.
        /// </summary>
        public static void GetCollisionClothPair(uint tintId, out Rgb24 primary, out Rgb24 secondary)
        {
            int index = (int)((tintId == 0U ? 1U : tintId - 1U) % (uint)CollisionPrimaryIndices.Length);
            primary = ClothPalette[CollisionPrimaryIndices[index] - 1].Color;
            secondary = ClothPalette[CollisionSecondaryIndices[index] - 1].Color;
        }

        /// <summary>
        /// Resolves a peer's selection. Peers with a lower net id that share the same auto seed or legacy key
        /// push this peer onto a mixed seed or a collision tint.
        /// </summary>
        public static void ResolvePeerAppearance(uint targetNetId, string targetKey, IEnumerable<KeyValuePair<uint, string>> sessionPeers, out NpcAppearance resolvedAppearance, out bool isLegacyParts, out uint legacyCollisionTintId, out string signature)
        {
            // Blank or over-long selections end up as the auto key.
            string key = SanitizeSelection(targetKey);
            if (string.IsNullOrEmpty(key)) key = AutoKey;

            ulong seed;
            bool hasExplicitSeed;
            if (IsAutoKey(key, out seed, out hasExplicitSeed))
            {
                // Plain `npc:auto` uses the seed of empty identity fields, so every such peer
                // starts from the same seed and collides with any lower-id peer doing the same.
                if (!hasExplicitSeed) seed = ComputeIdentitySeed("", "");
                bool collides = false;
                // Only peers with a nonzero net id below the target are compared, so the lowest id
                // keeps its seed. A target id of 0 or a null peer list skips the check.
                if (sessionPeers != null && targetNetId != 0U)
                {
                    foreach (KeyValuePair<uint, string> peer in sessionPeers)
                    {
                        ulong peerSeed;
                        bool peerExplicit;
                        if (peer.Key == 0U || peer.Key >= targetNetId || !IsAutoKey(peer.Value, out peerSeed, out peerExplicit)) continue;
                        if (!peerExplicit) peerSeed = ComputeIdentitySeed("", "");
                        if (peerSeed == seed)
                        {
                            collides = true;
                            break;
                        }
                    }
                }
                // A collision mixes in the target's net id, so two peers on one seed get different
                // looks while each stays deterministic.
                ulong finalSeed = collides ? MixCollisionSeed(seed, targetNetId) : seed;
                // Gender is not randomized, so auto looks keep gender 1 from Default.
                resolvedAppearance = FromSeed(finalSeed, false);
                isLegacyParts = false;
                legacyCollisionTintId = 0U;
                // The signature names the final seed, so equal signatures mean the same resolved
                // look.
                signature = "auto:" + finalSeed.ToString("x16", CultureInfo.InvariantCulture);
                return;
            }

            NpcAppearance custom;
            if (TryParseCustomKey(key, out custom))
            {
                resolvedAppearance = custom;
                isLegacyParts = false;
                legacyCollisionTintId = 0U;
                // Re-serializing normalizes the signature: custom keys with the same content in
                // another entry order or with clamped values give the same string.
                signature = "custom:" + custom.Serialize();
                return;
            }

            // Any remaining key, whether or not it starts with `npc:`, is treated as legacy parts
            // with no appearance object.
            resolvedAppearance = null;
            isLegacyParts = true;
            legacyCollisionTintId = 0U;
            if (sessionPeers != null && targetNetId != 0U)
            {
                foreach (KeyValuePair<uint, string> peer in sessionPeers)
                {
                    if (peer.Key == 0U || peer.Key >= targetNetId) continue;
                    string peerKey = SanitizeSelection(peer.Value);
                    // Peer keys are sanitized before comparing and matched case-insensitively; a
                    // match tints this peer with its own net id.
                    if (IsLegacyNpcKey(peerKey) && string.Equals(peerKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        legacyCollisionTintId = targetNetId;
                        break;
                    }
                }
            }
            // The tint id is 0 when no lower peer shares the key, so the first owner and later
            // duplicates get different signatures.
            signature = "legacy:" + key + "#" + legacyCollisionTintId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Derives a value from seed and index: the multiplier changes with index + 1, so index 0
        /// still gets its own multiplier, then an xor-shift, a multiply and a final xor-shift
        /// spread the bits.
        /// </summary>
        private static ulong StepHash(ulong seed, int index)
        {
            ulong x = seed * (0x9E3779B97F4A7C15UL + (ulong)(index + 1) * 2654435761UL);
            x = (x ^ (x >> 29)) * 0xBF58476D1CE4E5B9UL;
            return x ^ (x >> 31);
        }

        /// <summary>
        /// Inclusive clamp applied to parsed integers before they are narrowed to byte.
        /// </summary>
        private static int ClampInt(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Maps each slot key to its array position with ordinal comparison, so wire keys are
        /// case-sensitive.
        /// </summary>
        private static Dictionary<string, int> BuildSlotByKey()
        {
            Dictionary<string, int> map = new Dictionary<string, int>(Slots.Length, StringComparer.Ordinal);
            for (int i = 0; i < Slots.Length; i++)
            {
                map[Slots[i].Key] = i;
            }
            return map;
        }

        /// <summary>
        /// Same mapping for color slot keys, also ordinal and case-sensitive.
        /// </summary>
        private static Dictionary<string, int> BuildColorSlotByKey()
        {
            Dictionary<string, int> map = new Dictionary<string, int>(ColorSlots.Length, StringComparer.Ordinal);
            for (int i = 0; i < ColorSlots.Length; i++)
            {
                map[ColorSlots[i].Key] = i;
            }
            return map;
        }

        // ---------------------------------------------------------------
        // Value tables (declaration order matters for static initialization)
        // ---------------------------------------------------------------

        public static readonly string[] MaleSleeveGroups = new string[]
        {
            "Male_04_Arm_Upper_Right", "Male_05_Arm_Upper_Left", "Male_06_Arm_Lower_Right", "Male_07_Arm_Lower_Left"
        };

        /// <summary>
        /// Same order as MaleSleeveGroups; ResolveActiveGroups picks the list by effective sex.
        /// </summary>
        public static readonly string[] FemaleSleeveGroups = new string[]
        {
            "Female_04_Arm_Upper_Right", "Female_05_Arm_Upper_Left", "Female_06_Arm_Lower_Right", "Female_07_Arm_Lower_Left"
        };

        public static readonly string[] ForbiddenGroups = new string[]
        {
            "All_02_Head_Attachment", "All_03_Chest_Attachment", "Elf_Ear", "Male_Head_No_Elements", "Female_Head_No_Elements", "Female_02_FacialHair"
        };

        public static readonly string[] AllKnownGroups = new string[]
        {
            "Male_Head_All_Elements", "Male_Head_No_Elements", "Male_01_Eyebrows", "Male_02_FacialHair", "Male_03_Torso",
            "Male_04_Arm_Upper_Right", "Male_05_Arm_Upper_Left", "Male_06_Arm_Lower_Right", "Male_07_Arm_Lower_Left",
            "Male_08_Hand_Right", "Male_09_Hand_Left", "Male_10_Hips", "Male_11_Leg_Right", "Male_12_Leg_Left",
            "Female_Head_All_Elements", "Female_Head_No_Elements", "Female_01_Eyebrows", "Female_02_FacialHair", "Female_03_Torso",
            "Female_04_Arm_Upper_Right", "Female_05_Arm_Upper_Left", "Female_06_Arm_Lower_Right", "Female_07_Arm_Lower_Left",
            "Female_08_Hand_Right", "Female_09_Hand_Left", "Female_10_Hips", "Female_11_Leg_Right", "Female_12_Leg_Left",
            "All_01_Hair", "All_02_Head_Attachment", "HeadCoverings_Base_Hair", "HeadCoverings_No_FacialHair", "HeadCoverings_No_Hair",
            "All_03_Chest_Attachment", "All_04_Back_Attachment", "All_05_Shoulder_Attachment_Right", "All_06_Shoulder_Attachment_Left",
            "All_07_Elbow_Attachment_Right", "All_08_Elbow_Attachment_Left", "All_09_Hips_Attachment",
            "All_10_Knee_Attachement_Right", "All_11_Knee_Attachement_Left", "Elf_Ear"
        };

        /// <summary>
        /// Each entry's first argument equals its array position, and other code hard-codes
        /// positions (2 hair, 4 facial hair, 5 headgear, 11 back, 15 belt, 16 gloves), so
        /// reordering changes behavior and wire meaning. The first CoreSlotCount entries are the
        /// core slots; Values and PartRgb lengths come from this array.
        /// </summary>
        public static readonly NpcPartSlot[] Slots = new NpcPartSlot[]
        {
            new NpcPartSlot(0, "gender", "Gender", null, null, null, null, null, null, false, false, false),
            new NpcPartSlot(1, "head", "Head", "Male_Head_All_Elements", "Female_Head_All_Elements", null, null, null, null, false, false, false),
            new NpcPartSlot(2, "hair", "Hair", null, null, "All_01_Hair", null, null, null, true, false, false),
            new NpcPartSlot(3, "eyebrow", "Eyebrows", "Male_01_Eyebrows", "Female_01_Eyebrows", null, null, null, null, false, false, false),
            new NpcPartSlot(4, "facialhair", "Facial hair", "Male_02_FacialHair", null, null, null, null, null, true, false, false),
            new NpcPartSlot(5, "headgear", "Hat", null, null, "HeadCoverings_Base_Hair", null, null, null, true, false, true),
            new NpcPartSlot(6, "torso", "Torso", "Male_03_Torso", "Female_03_Torso", null, null, null, null, false, false, true),
            new NpcPartSlot(7, "hips", "Hips", "Male_10_Hips", "Female_10_Hips", null, null, null, null, false, false, true),
            new NpcPartSlot(8, "legs", "Legs", "Male_11_Leg_Right", "Female_11_Leg_Right", null, "Male_12_Leg_Left", "Female_12_Leg_Left", null, false, false, true),
            new NpcPartSlot(9, "hood", "Hood", null, null, "HeadCoverings_No_Hair", null, null, null, true, false, true),
            new NpcPartSlot(10, "face", "Face cover", null, null, "HeadCoverings_No_FacialHair", null, null, null, true, false, true),
            new NpcPartSlot(11, "back", "Back", null, null, "All_04_Back_Attachment", null, null, null, true, false, true),
            new NpcPartSlot(12, "shoulders", "Shoulders", null, null, "All_05_Shoulder_Attachment_Right", null, null, "All_06_Shoulder_Attachment_Left", true, false, true),
            new NpcPartSlot(13, "elbows", "Elbows", null, null, "All_07_Elbow_Attachment_Right", null, null, "All_08_Elbow_Attachment_Left", true, false, true),
            new NpcPartSlot(14, "knees", "Knees", null, null, "All_10_Knee_Attachement_Right", null, null, "All_11_Knee_Attachement_Left", true, false, true),
            new NpcPartSlot(15, "belt", "Belt", null, null, "All_09_Hips_Attachment", null, null, null, true, false, true),
            new NpcPartSlot(16, "gloves", "Gloves", "Male_08_Hand_Right", "Female_08_Hand_Right", null, "Male_09_Hand_Left", "Female_09_Hand_Left", null, true, true, true)
        };

        /// <summary>
        /// Palettes are read by 1-based index from Colors, so entry order is part of the wire
        /// format; inserting an entry shifts every stored index after it.
        /// </summary>
        public static readonly NpcColorOption[] SkinPalette = new NpcColorOption[]
        {
            new NpcColorOption("Pale", 0.96f, 0.84f, 0.74f),
            new NpcColorOption("Fair", 1f, 0.8f, 0.68f),
            new NpcColorOption("Light", 0.9f, 0.72f, 0.58f),
            new NpcColorOption("Tan", 0.8f, 0.62f, 0.46f),
            new NpcColorOption("Olive", 0.72f, 0.55f, 0.4f),
            new NpcColorOption("Brown", 0.58f, 0.4f, 0.28f),
            new NpcColorOption("Dark brown", 0.42f, 0.28f, 0.18f),
            new NpcColorOption("Deep", 0.28f, 0.18f, 0.12f)
        };

        public static readonly NpcColorOption[] HairPalette = new NpcColorOption[]
        {
            new NpcColorOption("Black", 0.1f, 0.09f, 0.08f),
            new NpcColorOption("Dark brown", 0.22f, 0.15f, 0.1f),
            new NpcColorOption("Brown", 0.36f, 0.24f, 0.15f),
            new NpcColorOption("Chestnut", 0.45f, 0.28f, 0.16f),
            new NpcColorOption("Auburn", 0.52f, 0.24f, 0.14f),
            new NpcColorOption("Red", 0.62f, 0.22f, 0.12f),
            new NpcColorOption("Ginger", 0.75f, 0.4f, 0.18f),
            new NpcColorOption("Blond", 0.8f, 0.65f, 0.4f),
            new NpcColorOption("Light blond", 0.89f, 0.78f, 0.55f),
            new NpcColorOption("Platinum", 0.9f, 0.86f, 0.75f),
            new NpcColorOption("Grey", 0.58f, 0.58f, 0.58f),
            new NpcColorOption("White", 0.88f, 0.88f, 0.86f)
        };

        /// <summary>
        /// Shared by the cloth and trim color slots and by the collision tint tables, which hold
        /// 1-based indices into it.
        /// </summary>
        public static readonly NpcColorOption[] ClothPalette = new NpcColorOption[]
        {
            new NpcColorOption("Linen", 0.92f, 0.9f, 0.85f),
            new NpcColorOption("Cream", 0.9f, 0.84f, 0.68f),
            new NpcColorOption("Sand", 0.8f, 0.7f, 0.52f),
            new NpcColorOption("Tan", 0.66f, 0.52f, 0.36f),
            new NpcColorOption("Umber", 0.45f, 0.32f, 0.22f),
            new NpcColorOption("Coffee", 0.28f, 0.2f, 0.14f),
            new NpcColorOption("Brick", 0.7f, 0.18f, 0.16f),
            new NpcColorOption("Maroon", 0.45f, 0.12f, 0.14f),
            new NpcColorOption("Pumpkin", 0.85f, 0.45f, 0.15f),
            new NpcColorOption("Mustard", 0.8f, 0.65f, 0.2f),
            new NpcColorOption("Forest", 0.25f, 0.5f, 0.25f),
            new NpcColorOption("Olive", 0.4f, 0.42f, 0.22f),
            new NpcColorOption("Teal", 0.18f, 0.48f, 0.48f),
            new NpcColorOption("Sky", 0.49f, 0.7f, 0.83f),
            new NpcColorOption("Denim", 0.25f, 0.42f, 0.7f),
            new NpcColorOption("Navy", 0.14f, 0.2f, 0.36f),
            new NpcColorOption("Plum", 0.42f, 0.25f, 0.5f),
            new NpcColorOption("Ash", 0.55f, 0.55f, 0.55f),
            new NpcColorOption("Charcoal", 0.25f, 0.25f, 0.27f),
            new NpcColorOption("Black", 0.1f, 0.1f, 0.11f)
        };

        public static readonly NpcColorOption[] LeatherPalette = new NpcColorOption[]
        {
            new NpcColorOption("Tan", 0.62f, 0.45f, 0.3f),
            new NpcColorOption("Saddle", 0.42f, 0.29f, 0.2f),
            new NpcColorOption("Chocolate", 0.28f, 0.19f, 0.13f),
            new NpcColorOption("Oxblood", 0.48f, 0.22f, 0.16f),
            new NpcColorOption("Black", 0.12f, 0.11f, 0.1f),
            new NpcColorOption("Smoke", 0.4f, 0.38f, 0.36f),
            new NpcColorOption("Olive", 0.36f, 0.36f, 0.24f)
        };

        public static readonly NpcColorOption[] MetalPalette = new NpcColorOption[]
        {
            new NpcColorOption("Steel", 0.63f, 0.62f, 0.56f),
            new NpcColorOption("Iron", 0.45f, 0.46f, 0.48f),
            new NpcColorOption("Bronze", 0.6f, 0.42f, 0.25f),
            new NpcColorOption("Brass", 0.72f, 0.58f, 0.28f),
            new NpcColorOption("Gold", 0.85f, 0.68f, 0.25f),
            new NpcColorOption("Silver", 0.78f, 0.8f, 0.82f),
            new NpcColorOption("Black iron", 0.2f, 0.2f, 0.22f)
        };

        /// <summary>
        /// Skin must stay at index 0: ResolveBodyShaderColors updates its skin value when i is 0
        /// and the hair expansion uses it. FromSeed colors only indices 0..4.
        /// </summary>
        public static readonly NpcColorSlot[] ColorSlots = new NpcColorSlot[]
        {
            new NpcColorSlot(0, "c_skin", "Skin", new string[] { "_Color_Skin", "_Color_Scar" }, SkinPalette, false,
                (c, skin, put) =>
                {
                    put("_Color_Skin", c);
                    // Scar is derived from the chosen skin by scaling red, green and blue by 0.95,
                    // 0.72 and 0.66.
                    put("_Color_Scar", Rgb24.FromFloats(c.Rf * 0.95f, c.Gf * 0.72f, c.Bf * 0.66f));
                }),
            new NpcColorSlot(1, "c_hair", "Hair", new string[] { "_Color_Hair", "_Color_Stubble" }, HairPalette, false,
                (c, skin, put) =>
                {
                    put("_Color_Hair", c);
                    // Stubble derives from hair blended with the current skin at 0.5, before the
                    // Stubble style adjustment in ResolveBodyShaderColors.
                    put("_Color_Stubble", Rgb24.Lerp(c, skin, 0.5f));
                }),
            new NpcColorSlot(2, "c_primary", "Cloth", new string[] { "_Color_Primary" }, ClothPalette, true,
                (c, skin, put) =>
                {
                    put("_Color_Primary", c);
                }),
            new NpcColorSlot(3, "c_secondary", "Trim", new string[] { "_Color_Secondary" }, ClothPalette, true,
                (c, skin, put) =>
                {
                    put("_Color_Secondary", c);
                }),
            new NpcColorSlot(4, "c_leather", "Leather", new string[] { "_Color_Leather_Primary", "_Color_Leather_Secondary" }, LeatherPalette, true,
                (c, skin, put) =>
                {
                    put("_Color_Leather_Primary", c);
                    // Secondary leather is the chosen color scaled by 1.2 through ScaleClamp.
                    put("_Color_Leather_Secondary", c.ScaleClamp(1.2f));
                }),
            new NpcColorSlot(5, "c_metal", "Metal", new string[] { "_Color_Metal_Primary", "_Color_Metal_Secondary", "_Color_Metal_Dark" }, MetalPalette, true,
                (c, skin, put) =>
                {
                    put("_Color_Metal_Primary", c);
                    // Metal variants are the chosen color scaled to 0.8 and 0.45 through
                    // ScaleClamp.
                    put("_Color_Metal_Secondary", c.ScaleClamp(0.8f));
                    put("_Color_Metal_Dark", c.ScaleClamp(0.45f));
                })
        };

        /// <summary>
        /// Its length bounds Stubble in Deserialize, FromSeed and CreateRandom.
        /// </summary>
        public static readonly string[] StubbleNames = new string[] { "Full", "Light", "None" };

        /// <summary>
        /// Parallel tables of 1-based ClothPalette indices for GetCollisionClothPair; both must
        /// keep the same length.
        /// </summary>
        private static readonly int[] CollisionPrimaryIndices = new int[] { 16, 7, 11, 13, 9, 17, 10, 15, 5, 19 };
        private static readonly int[] CollisionSecondaryIndices = new int[] { 2, 1, 10, 19, 14, 1, 4, 2, 12, 7 };

        /// <summary>
        /// Declared after Slots and ColorSlots because static field initializers run in textual
        /// order; placed earlier, the builders would read null arrays.
        /// </summary>
        private static readonly Dictionary<string, int> SlotByKey = BuildSlotByKey();
        private static readonly Dictionary<string, int> ColorSlotByKey = BuildColorSlotByKey();
    }
}
