// Stand-in for the Better Fishing mod (a BepInEx plug-in): fish packed in a crate are sealed into a
// crate of fish with the hammer and a nail. It puts its things in slots of the game's prefab
// directory, so a new world has them on the boat: an open "fish crate" (an empty ShipItemCrate with
// a CrateInventory) in the bottle's slot (1), the "hammer" with its HammerCrateSealer in the
// lantern's (2), a box of ten "nails" in the oar's (3) and a "fish" in the bread's (4). The sealer
// keeps the nails within reach of its hammer (closestNailsInRange); SealCrate, with the hammer in
// hand, seals a crate whose first packed item is a known fish (FishData): the packed fish go, the
// crate holds that many of the fish's crate kind (FishData.CrateIndex, a prefab index), and one
// nail is spent. A fish on a rod's line tugs on it (FishMovement).
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace BetterFishing
{
    [BepInPlugin("com.modauthor.betterfishing", "Better Fishing", "1.0.0")]
    public class BetterFishingPlugin : BaseUnityPlugin
    {
        private void Awake() => PlaceItems();

        // The title scene (and so the directory) is built again after a world is left.
        private void Update() => PlaceItems();

        private static void PlaceItems()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.shipItems[1] is ShipItemCrate) return;
            ShipItemCrate crate = directory.Replace<ShipItemCrate>(1, "fish crate", 0f);
            crate.gameObject.AddComponent<CrateInventory>();
            ShipItemHammer hammer = directory.Replace<ShipItemHammer>(2, "hammer", 1f);
            hammer.gameObject.AddComponent<HammerCrateSealer>().hammer = hammer;
            directory.Replace<ShipItem>(3, "nails", 10f);
            directory.Replace<ShipItem>(4, "fish", 1f);
        }

    }

    /// <summary>What the mod knows of a fish: the prefab index of its item and of its crate's kind.</summary>
    public class FishData
    {
        private static readonly List<FishData> Known = new List<FishData>
        {
            // The bread's slot holds the fish; its crate holds the fish as they are.
            new FishData { ItemIndex = 4, CrateIndex = 4 },
        };

        public int ItemIndex { get; private set; }

        /// <summary>The prefab index of what a crate of this fish holds.</summary>
        public int CrateIndex { get; private set; }

        public static bool TryGetByItemIndex(int itemIndex, out FishData fish)
        {
            fish = Known.Find(known => known.ItemIndex == itemIndex);
            return fish != null;
        }
    }

    /// <summary>Seals crates of fish with its hammer.</summary>
    public class HammerCrateSealer : MonoBehaviour
    {
        /// <summary>How far from the hammer nails can be taken, in metres.</summary>
        private const float Reach = 3f;

        public ShipItemHammer hammer;

        /// <summary>The nails nearest the hammer within reach, or null.</summary>
        private ShipItem closestNailsInRange;

        private void Update()
        {
            closestNailsInRange = null;
            float best = Reach;
            foreach (ShipItem item in FindObjectsOfType<ShipItem>())
            {
                float distance = Vector3.Distance(item.transform.position, hammer.transform.position);
                if (item.name == "nails" && item.amount >= 1f && distance <= best)
                {
                    closestNailsInRange = item;
                    best = distance;
                }
            }
        }

        /// <summary>With the hammer in hand and nails in reach, seals the fish packed in the crate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SealCrate(ShipItemCrate crate)
        {
            CrateInventory inventory = crate.GetComponent<CrateInventory>();
            if (hammer.held == null || closestNailsInRange == null || inventory == null || inventory.containedItems.Count == 0
                || !FishData.TryGetByItemIndex(inventory.containedItems[0].GetPrefabIndex(), out FishData fish)) return;
            foreach (ShipItem packed in inventory.containedItems) packed.DestroyItem();
            crate.amount += inventory.containedItems.Count;
            typeof(ShipItemCrate).GetField("containedPrefab", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(crate, PrefabsDirectory.instance.directory[fish.CrateIndex]);
            inventory.containedItems.Clear();
            closestNailsInRange.amount -= 1f;
            UISoundPlayer.instance.PlaySmallItemDropSound();
        }
    }

    /// <summary>A fish on a rod's line, tugging it from side to side.</summary>
    public class FishMovement : MonoBehaviour
    {
        /// <summary>How far the fish swims to either side, in metres, and how fast, in radians a second.</summary>
        private const float Sway = 0.3f;
        private const float Pace = 3f;

        private float _phase;

        public FishingRodFish Fish { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (Fish == null) return;
            _phase += Time.deltaTime * Pace;
            Vector3 at = Fish.transform.localPosition;
            Fish.transform.localPosition = new Vector3(Mathf.Sin(_phase) * Sway, at.y, at.z);
        }
    }
}
