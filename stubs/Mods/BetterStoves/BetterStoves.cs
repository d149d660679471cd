// Stand-in for the Better Stoves mod (a BepInEx plug-in, assembly BetterStoves): a galley stove with an
// oven door, and soup served from the pot in mugs. Its stove takes the lantern's slot (2) of the
// game's prefab directory, its soup pot the bread's (4) and its empty mug the bottle's (1), so a new
// world has them on the boat. The oven door (HearthDoorLeaf) swings open or shut when the player
// activates it. A mug clicked on the pot is filled with a mugful of its soup (SoupMug.Fill), which
// carries the soup's food, vitamins, protein, heat and spoiling per unit and shows in the mug's look
// text; a pot clicked on another takes a ladle of its soup (GalleyRangePlugin.Ladle).
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    [BepInPlugin("com.alsatra.sailwind.betterstoves", "Better Stoves", "1.0.0")]
    public class GalleyRangePlugin : BaseUnityPlugin
    {
        /// <summary>What one ladle takes from a pot, in units of water.</summary>
        private const float LadleMeasure = 4f;

        private void Awake()
        {
            var harmony = new Harmony("com.alsatra.sailwind.betterstoves");
            harmony.Patch(AccessTools.Method(typeof(ShipItemSoup), nameof(ShipItemSoup.OnItemClick)),
                prefix: new HarmonyMethod(typeof(GalleyRangePlugin), nameof(BeforePotClick)));
            harmony.Patch(AccessTools.Method(typeof(ShipItem), nameof(ShipItem.UpdateLookText)),
                postfix: new HarmonyMethod(typeof(SoupMug), nameof(SoupMug.AfterLookText)));
            PlaceGalley();
        }

        // The title scene (and so the directory) is built again after a world is left.
        private void Update() => PlaceGalley();

        /// <summary>A mug clicked on the pot is filled from it, a pot takes a ladle of its soup; else the game's click.</summary>
        private static bool BeforePotClick(ShipItemSoup __instance, PickupableItem heldItem, ref bool __result)
        {
            if (heldItem is ShipItemBottle mug)
                SoupMug.Fill(__instance, mug);
            else if (heldItem is ShipItemSoup pot && pot != __instance)
                Ladle(__instance, pot);
            else
                return true;
            __result = true;
            return false;
        }

        /// <summary>Ladles a measure of soup, with its share of the food, from one pot into another.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Ladle(ShipItemSoup from, ShipItemSoup to)
        {
            float water = Mathf.Min(LadleMeasure, from.currentWater);
            if (water <= 0f) return;
            float energy = from.currentEnergy * water / from.currentWater;
            from.currentWater -= water;
            from.currentEnergy -= energy;
            to.currentWater += water;
            to.currentEnergy += energy;
            from.UpdateLookText();
            to.UpdateLookText();
        }

        private static void PlaceGalley()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.shipItems[2] is ShipItemStove) return;

            ShipItemStove stove = directory.Replace<ShipItemStove>(2, "stove");
            var door = new GameObject("oven door");
            door.transform.SetParent(stove.transform, false);
            var leaf = new GameObject("oven door leaf");
            leaf.transform.SetParent(door.transform, false);
            HearthDoorLeaf hinge = door.AddComponent<HearthDoorLeaf>();
            hinge.stove = stove;
            hinge.leaf = leaf.transform;
            hinge.shutRot = Quaternion.identity;
            hinge.openRot = Quaternion.Euler(0f, 100f, 0f);

            // A pot of fish stew, ready to serve.
            ShipItemSoup pot = directory.Replace<ShipItemSoup>(4, "soup pot");
            pot.currentWater = 48f;
            pot.currentEnergy = 24f;
            SoupStock stock = pot.gameObject.AddComponent<SoupStock>();
            stock.vitPerUnit = 0.25f;
            stock.protPerUnit = 0.75f;
            stock.heat = 60f;

            // Empty: a bottle's health is how full it is.
            directory.Replace<ShipItemBottle>(1, "mug", 0f).health = 0f;
        }
    }

    /// <summary>What a pot's soup has per unit besides its food: vitamins, protein, and how hot it is.</summary>
    public class SoupStock : MonoBehaviour
    {
        public float vitPerUnit;
        public float protPerUnit;
        public float heat;
    }

    /// <summary>A mug of soup: what each unit of it gives, how hot it is and how far it has spoiled.</summary>
    public class SoupMug : MonoBehaviour
    {
        /// <summary>A mugful, in units of water.</summary>
        private const float MugVolume = 16f;

        public float foodPerUnit;
        public float vitPerUnit;
        public float protPerUnit;
        public float heat;
        public float spoil;

        /// <summary>Fills the mug with a mugful of the pot's soup, while the pot has that much.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fill(ShipItemSoup pot, ShipItemBottle mug)
        {
            if (pot.currentWater < MugVolume) return;
            SoupMug soup = mug.GetComponent<SoupMug>() ?? mug.gameObject.AddComponent<SoupMug>();
            SoupStock stock = pot.GetComponent<SoupStock>();
            soup.foodPerUnit = pot.currentEnergy / pot.currentWater;
            soup.vitPerUnit = stock != null ? stock.vitPerUnit : 0f;
            soup.protPerUnit = stock != null ? stock.protPerUnit : 0f;
            soup.heat = stock != null ? stock.heat : 0f;
            // Fresh from the pot.
            soup.spoil = 0f;
            pot.currentEnergy -= soup.foodPerUnit * MugVolume;
            pot.currentWater -= MugVolume;
            // It holds a mugful of soup (amount 16), and is full (health 1).
            mug.amount = MugVolume;
            mug.health = 1f;
            pot.UpdateLookText();
            mug.UpdateLookText();
        }

        /// <summary>A mug with soup in it says what the soup gives.</summary>
        internal static void AfterLookText(ShipItem __instance)
        {
            SoupMug soup = __instance.GetComponent<SoupMug>();
            if (soup == null || __instance.health <= 0f) return;
            __instance.lookText += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                ", soup: food {0:0.##}, vitamins {1:0.##}, protein {2:0.##}, heat {3:0.#}",
                soup.foodPerUnit, soup.vitPerUnit, soup.protPerUnit, soup.heat);
        }
    }

    /// <summary>The stove's oven door, which swings on its hinge.</summary>
    public class HearthDoorLeaf : GoPointerButton
    {
        /// <summary>How long a swing takes, in seconds.</summary>
        private const float SwingSeconds = 0.5f;

        public ShipItemStove stove;
        /// <summary>The door is open, or opening.</summary>
        public bool open;
        /// <summary>The part that turns.</summary>
        public Transform leaf;
        public Quaternion openRot;
        public Quaternion shutRot;
        private bool _moving;

        /// <summary>The player activated the door: it swings open if shut, shut if open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnActivate(GoPointer pointer)
        {
            if (_moving) return;
            StartCoroutine(Swing(!open));
        }

        private IEnumerator Swing(bool opening)
        {
            _moving = true;
            open = opening;
            Quaternion from = leaf.localRotation;
            Quaternion to = opening ? openRot : shutRot;
            for (float t = 0f; t < SwingSeconds; t += Time.deltaTime)
            {
                leaf.localRotation = Quaternion.Slerp(from, to, t / SwingSeconds);
                yield return null;
            }
            leaf.localRotation = to;
            _moving = false;
        }
    }
}
