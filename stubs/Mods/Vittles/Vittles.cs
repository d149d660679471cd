// Stand-in for the Vittles cooking mod (a BepInEx plug-in, assembly Vittles, with its provisions table
// SailwindProvisions.Provisions): jars, bowls, sacks, skillets, hens in a coop, a mill, salt meat in
// casks and crates, dough and baking, and the states it keeps per item (MindVittles and its maps).
// Its pickling jar takes the lantern's slot (2) of the game's prefab directory, empty (a bottle whose
// health, how full it is, is 0), so a new world has one on the boat; a bottle clicked on it pours its
// drink in (the game's pour), and the player seals it over what it holds (Seal), which its name then
// says until a drink from it opens it (Jars.BeforeDrink). The rest is the mod's members as the co-op
// module reaches them, each doing the plain work its name says.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    [BepInPlugin("com.alsatra.sailwind.vittles", "Vittles", "1.0.0")]
    public class VittlesPlugin : BaseUnityPlugin
    {
        /// <summary>Held, the main button works the mod's alternative actions.</summary>
        public static ConfigEntry<KeyCode> VittlesKey;

        /// <summary>The version of the mod's states the jars' names were drawn at.</summary>
        private int _drawn;

        private void Awake()
        {
            VittlesKey = Config.Bind("Controls", "Vittles key", KeyCode.LeftAlt, "Hold for the Vittles actions.");
            var harmony = new Harmony("com.alsatra.sailwind.vittles");
            harmony.Patch(AccessTools.Method(typeof(ShipItemBottle), nameof(ShipItemBottle.OnAltHeld)),
                prefix: new HarmonyMethod(typeof(Jars), nameof(Jars.BeforeBottleDrink)));
            harmony.Patch(AccessTools.Method(typeof(ShipItem), nameof(ShipItem.UpdateLookText)),
                prefix: new HarmonyMethod(typeof(JarItem), nameof(JarItem.BeforeLookText)));
            PlaceJar();
        }

        /// <summary>The jar is placed again (the title scene, and so the directory, is built again after a world is left); the world's hens, mills and salt meat live on.</summary>
        private void Update()
        {
            PlaceJar();
            // The jars' names are drawn again after the mod's states changed.
            if (_drawn != MindVittles.Version)
            {
                _drawn = MindVittles.Version;
                foreach (JarItem jar in FindObjectsOfType<JarItem>()) jar.Refresh();
            }
            if (!GameState.playing) return;
            Hens.Tick();
            Mill.Tick();
            SaltMeat.Tick();
        }

        /// <summary>Puts an item the mod made in the player's empty hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandOver(GoPointer pointer, ShipItem item)
        {
            if (pointer != null && item != null && pointer.GetHeldItem() == null) pointer.PickUpItem(item);
        }

        private static void PlaceJar()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.directory[2].GetComponent<JarItem>() != null) return;
            ShipItemBottle jar = directory.Replace<ShipItemBottle>(2, "jar", 0f);
            jar.health = 0f;
            jar.gameObject.AddComponent<JarItem>();
        }

        /// <summary>The item's save id, 0 for none.</summary>
        internal static int Id(Component item)
        {
            SaveablePrefab saveable = item != null ? item.GetComponent<SaveablePrefab>() : null;
            return saveable != null ? saveable.instanceId : 0;
        }
    }

    /// <summary>A chicken coop: the item keeps a flock.</summary>
    public class CoopItem : MonoBehaviour
    {
    }

    /// <summary>The mill's button: pressed with grain in hand, the mill grinds it.</summary>
    public class MillButton : GoPointerButton
    {
    }

    /// <summary>A cask of salt meat packed in a crate.</summary>
    public class CaskItem : MonoBehaviour
    {
    }

    /// <summary>A sack of dry goods.</summary>
    public class SackItem : MonoBehaviour
    {
    }

    /// <summary>A pickling jar: a bottle whose contents the mod keeps (Jars).</summary>
    public class JarItem : MonoBehaviour
    {
        /// <summary>The player seals the jar over what it holds, which keeps in it (Jars) until it is opened.</summary>
        public void Seal()
        {
            ShipItem item = GetComponent<ShipItem>();
            if (item.health <= 0f) return;
            Jars._c[VittlesPlugin.Id(item)] = new Jars.Content { sealedJar = true };
            MindVittles.Version++;
        }

        /// <summary>The jar's name says what the mod keeps in it (Jars): nothing, or contents sealed or open.</summary>
        public void Refresh()
        {
            ShipItem item = GetComponent<ShipItem>();
            Jars.Content content = Jars.Of(item);
            item.name = content == null ? "jar" : content.sealedJar ? "sealed jar" : "open jar";
        }

        /// <summary>A jar's look text is written after its name is drawn again.</summary>
        internal static void BeforeLookText(ShipItem __instance) => __instance.GetComponent<JarItem>()?.Refresh();
    }

    /// <summary>A bowl of food: what each unit gives, and how it looks.</summary>
    public class BowlItem : MonoBehaviour
    {
        public float foodPerUnit, vitPerUnit, protPerUnit, saltPerUnit, heat, spoil;
        public string look;
        public int k0, k1, k2;
        public bool cold, pie;

        /// <summary>The bowl is empty again.</summary>
        public void Reset()
        {
            foodPerUnit = vitPerUnit = protPerUnit = saltPerUnit = heat = spoil = 0f;
            look = null;
            k0 = k1 = k2 = 0;
            cold = pie = false;
        }
    }

    /// <summary>A mug of soup: what each unit of it gives, how hot it is and how far it has spoiled.</summary>
    public class SoupMug : MonoBehaviour
    {
        private const float MugVolume = 16f;

        public float foodPerUnit, vitPerUnit, protPerUnit, heat, spoil;

        /// <summary>Fills the mug with a mugful of the pot's soup, while the pot has that much.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fill(ShipItemSoup pot, ShipItemBottle mug)
        {
            if (pot.currentWater < MugVolume) return;
            SoupMug soup = mug.GetComponent<SoupMug>() ?? mug.gameObject.AddComponent<SoupMug>();
            soup.foodPerUnit = pot.currentEnergy / pot.currentWater;
            soup.spoil = 0f;
            pot.currentEnergy -= soup.foodPerUnit * MugVolume;
            pot.currentWater -= MugVolume;
            // It holds a mugful of soup (amount 16), and is full (health 1).
            mug.amount = MugVolume;
            mug.health = 1f;
        }
    }

    /// <summary>The kind of food a skillet's last piece was.</summary>
    public enum PanKind
    {
        None,
        Bread,
        Meat,
    }

    /// <summary>A skillet: its own cook trigger (pan) and what cooks on it.</summary>
    public class SkilletItem : MonoBehaviour
    {
        public StoveCookTrigger pan;
        public float overcook;
        public int kind0, kind1, kind2;
        public PanKind _kindE;

        /// <summary>Tips what is in the pan out: the food on it falls off, the load is gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TipOut()
        {
            if (pan != null) pan.currentFood = null;
            Bake._loads.Remove(VittlesPlugin.Id(this));
            overcook = 0f;
            kind0 = kind1 = kind2 = 0;
            _kindE = PanKind.None;
        }
    }

    /// <summary>Baking in a skillet: the pieces of a load and how far it has baked.</summary>
    public static class Bake
    {
        public class Load
        {
            public List<int> kinds = new List<int>();
            public bool salted;
            public float progress;
        }

        public static Dictionary<int, Load> _loads = new Dictionary<int, Load>();

        /// <summary>Takes a baked piece off the skillet's load.</summary>
        public static void TakePiece(SkilletItem skillet, Vector3 at)
        {
            if (!_loads.TryGetValue(VittlesPlugin.Id(skillet), out Load load) || load.progress < 1f || load.kinds.Count == 0) return;
            load.kinds.RemoveAt(load.kinds.Count - 1);
            if (load.kinds.Count == 0) _loads.Remove(VittlesPlugin.Id(skillet));
        }
    }

    /// <summary>A pot of cold water left standing.</summary>
    public static class ColdPot
    {
        /// <summary>Pours the pot out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Empty(ShipItemSoup pot)
        {
            pot.currentWater = 0f;
            pot.UpdateLookText();
        }
    }

    /// <summary>The contents of the pickling jars, by the jar's save id.</summary>
    public static class Jars
    {
        public class Content
        {
            public float food, vit, prot, salt, spoil, hours, heat;
            public bool soup;
            public bool sealedJar;
            public int method;
        }

        public static Dictionary<int, Content> _c = new Dictionary<int, Content>();

        internal static Content Of(Component jar) => _c.TryGetValue(VittlesPlugin.Id(jar), out Content content) ? content : null;

        /// <summary>A sealed jar is opened as it is drunk from.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforeDrink(ShipItemBottle bottle)
        {
            Content content = Of(bottle);
            if (content == null || !content.sealedJar) return true;
            content.sealedJar = false;
            MindVittles.Version++;
            return true;
        }

        /// <summary>The game's drink from a bottle: a jar is the mod's to open first.</summary>
        internal static bool BeforeBottleDrink(ShipItemBottle __instance) =>
            __instance.GetComponent<JarItem>() == null || BeforeDrink(__instance);

        /// <summary>The jar holds nothing of the mod's any more.</summary>
        public static void Forget(Component jar) => _c.Remove(VittlesPlugin.Id(jar));
    }

    /// <summary>The states the mod keeps per item, by save id, and their version.</summary>
    public static class MindVittles
    {
        /// <summary>Grows with every change to the maps, so views redraw.</summary>
        public static int Version;

        public static Dictionary<int, float> _mix = new Dictionary<int, float>();
        public static Dictionary<int, float> _drinks = new Dictionary<int, float>();
        public static Dictionary<int, float> _heated = new Dictionary<int, float>();
        public static Dictionary<int, int> _baked = new Dictionary<int, int>();
        public static HashSet<int> _fresh = new HashSet<int>();
        public static HashSet<int> _pieFull = new HashSet<int>();
        public static Dictionary<int, int> _cure = new Dictionary<int, int>();

        /// <summary>The pot's mix is gone.</summary>
        public static void Clear(Component pot)
        {
            int id = VittlesPlugin.Id(pot);
            _mix.Remove(id);
            _heated.Remove(id);
            _fresh.Remove(id);
            Version++;
        }

        /// <summary>The drinks in the pot are scaled by the share of it left.</summary>
        public static void ScaleDrinks(Component pot, float fraction)
        {
            int id = VittlesPlugin.Id(pot);
            if (_drinks.TryGetValue(id, out float drinks)) _drinks[id] = drinks * fraction;
            Version++;
        }

        public static void ClearDrinks(Component pot)
        {
            _drinks.Remove(VittlesPlugin.Id(pot));
            Version++;
        }
    }

    /// <summary>Dough in pots: flour dough by its amount, and pots of rice dough only.</summary>
    public static class Dry
    {
        public static Dictionary<int, float> _flour = new Dictionary<int, float>();
        public static HashSet<int> _onlyRice = new HashSet<int>();

        public static bool IsDoughPot(ShipItemSoup pot) => _flour.ContainsKey(VittlesPlugin.Id(pot));

        /// <summary>The whole dough balls in the pot, one a unit of flour dough.</summary>
        public static int Balls(ShipItemSoup pot) => _flour.TryGetValue(VittlesPlugin.Id(pot), out float flour) ? Mathf.FloorToInt(flour) : 0;

        public static bool RiceDoughPot(ShipItemSoup pot) => _onlyRice.Contains(VittlesPlugin.Id(pot));

        /// <summary>Taking a dough ball out of a dough pot; false when one was taken (the pot stays).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforePickUp(GoPointer pointer, PickupableItem item, bool alt)
        {
            if (!alt || !(item is ShipItemSoup pot)) return true;
            int id = VittlesPlugin.Id(pot);
            if (_flour.TryGetValue(id, out float flour) && flour >= 1f)
            {
                if (flour - 1f < 1f) _flour.Remove(id);
                else _flour[id] = flour - 1f;
                MindVittles.Version++;
                return false;
            }
            if (!_onlyRice.Remove(id)) return true;
            pot.currentWater = 0f;
            return false;
        }

        /// <summary>The alternative action on a dough pot throws the dough away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnAlt(ShipItemSoup pot)
        {
            if (_flour.Remove(VittlesPlugin.Id(pot))) pot.currentWater = 0f;
        }

        /// <summary>Whether the pot's spill is not dough; a spilled dough pot loses its dough.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NotDoughSpill(ShipItemSoup pot, bool spilled)
        {
            int id = VittlesPlugin.Id(pot);
            if (!spilled) return true;
            if (_flour.Remove(id)) return false;
            if (_onlyRice.Remove(id))
            {
                pot.currentWater = 0f;
                return false;
            }
            return true;
        }
    }

    /// <summary>Hens in coops: a flock per coop lays eggs while fed.</summary>
    public static class Hens
    {
        public class Flock
        {
            public float portions;
            public float eggs;
            public int lastDay;
            public float fedUntil;
        }

        public static Dictionary<int, Flock> _flocks = new Dictionary<int, Flock>();
        /// <summary>The frame an egg was last taken, so one press takes one.</summary>
        private static int _eggFrame = -1;

        /// <summary>The coop's flock.</summary>
        public static Flock Of(Component coop)
        {
            int id = VittlesPlugin.Id(coop);
            if (!_flocks.TryGetValue(id, out Flock flock)) _flocks[id] = flock = new Flock { lastDay = GameState.day };
            return flock;
        }

        /// <summary>The flock lays an egg a day it was fed.</summary>
        public static void Live(Flock flock)
        {
            for (; flock.lastDay < GameState.day; flock.lastDay++)
                if (flock.portions >= 1f)
                {
                    flock.portions -= 1f;
                    flock.eggs += 1f;
                }
        }

        /// <summary>Food clicked on the coop feeds the hens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FeedThrough(CoopItem coop, PickupableItem feed)
        {
            if (!(feed is ShipItemFood food) || food.amount <= 0f) return;
            Of(coop).portions += food.amount;
            food.DestroyItem();
        }

        /// <summary>A click on a coop with food feeds it; false when it did.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforeClick(ShipItem item, PickupableItem heldItem, ref bool result)
        {
            CoopItem coop = item != null ? item.GetComponent<CoopItem>() : null;
            if (coop == null || !(heldItem is ShipItemFood)) return true;
            FeedThrough(coop, heldItem);
            result = true;
            return false;
        }

        /// <summary>An egg from the coop in the player's hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TakeEgg(CoopItem coop, GoPointer pointer)
        {
            if (_eggFrame == Time.frameCount) return;
            Flock flock = Of(coop);
            Live(flock);
            if (flock.eggs < 1f) return;
            flock.eggs -= 1f;
            _eggFrame = Time.frameCount;
        }

        /// <summary>The main button went down with an empty hand at a coop: an egg is taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterMainButtonDown(GoPointer pointer, ref bool down)
        {
            if (!down || pointer == null || pointer.GetHeldItem() != null) return;
            ShipItem item = pointer.GetPointedAtItem();
            CoopItem coop = item != null ? item.GetComponent<CoopItem>() : null;
            if (coop != null) TakeEgg(coop, pointer);
        }

        /// <summary>Every flock lives up to today.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            foreach (Flock flock in _flocks.Values) Live(flock);
        }
    }

    /// <summary>The mill: grain brought to its button is ground.</summary>
    public static class Mill
    {
        private const float RefreshSeconds = 1f;
        private static float _next;
        private static MillButton[] _mills = new MillButton[0];

        /// <summary>Grinds the grain at one of the scene's mills: it is used up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Grind(MillButton mill, ShipItem grain)
        {
            if (System.Array.IndexOf(_mills, mill) < 0 || grain == null || grain.amount <= 0f) return;
            grain.DestroyItem();
        }

        /// <summary>Finds the scene's mills again, once a second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + RefreshSeconds;
            _mills = Object.FindObjectsOfType<MillButton>();
        }
    }

    /// <summary>Salt meat: casks and sealed crates of it, their clocks, and pots of brine.</summary>
    public static class SaltMeat
    {
        public class Cask
        {
            public bool closed;
            public int openDays;
        }

        public class Sealed
        {
            public int day;
            public float spoil;
            public bool dried;
            public int how;
            public int kind;
            public string food;
        }

        public class Clock
        {
            public int state;
            public float hours;
            public int packedDay;
        }

        public static Dictionary<int, Cask> _casks = new Dictionary<int, Cask>();
        public static Dictionary<int, Sealed> _sealed = new Dictionary<int, Sealed>();
        public static Dictionary<int, Clock> _clocks = new Dictionary<int, Clock>();
        public static HashSet<int> _brine = new HashSet<int>();

        /// <summary>Nailing a crate with a cask closes the cask; false when it did.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforeNailItem(ShipItemHammer hammer, ShipItem item)
        {
            if (item == null || item.GetComponent<CaskItem>() == null) return true;
            int id = VittlesPlugin.Id(item);
            if (!_casks.TryGetValue(id, out Cask cask)) _casks[id] = cask = new Cask();
            cask.closed = true;
            cask.openDays = 0;
            return false;
        }

        /// <summary>A hammer clicked on an empty crate of food seals it; false when it did.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforeItemClick(ShipItem item, PickupableItem heldItem, ref bool result)
        {
            if (!(item is ShipItemCrate crate) || !(heldItem is ShipItemHammer)) return true;
            List<ShipItemFood> foods = null;
            string food = null;
            if (!SealableCrate(crate, ref foods, ref food)) return true;
            _sealed[VittlesPlugin.Id(crate)] = new Sealed { day = GameState.day, food = food, kind = foods.Count };
            foreach (ShipItemFood packed in foods) packed.DestroyItem();
            result = true;
            return false;
        }

        /// <summary>The crate can be sealed: the food lying in it, all of one name.</summary>
        public static bool SealableCrate(ShipItemCrate crate, ref List<ShipItemFood> foods, ref string food)
        {
            foods = new List<ShipItemFood>(crate.GetComponentsInChildren<ShipItemFood>());
            if (foods.Count == 0) return false;
            food = foods[0].name;
            foreach (ShipItemFood packed in foods)
                if (packed.name != food) return false;
            return true;
        }

        /// <summary>Taking soaked meat out of a pot; false when it was taken (the pot stays).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforePickUp(GoPointer pointer, PickupableItem item, bool alt)
        {
            if (!alt || !(item is ShipItemSoup pot)) return true;
            foreach (StoveCookTrigger place in SoakPlaces(pot, false))
                if (place.currentFood != null)
                {
                    place.currentFood = null;
                    return false;
                }
            return true;
        }

        /// <summary>The hammer's alternative action at a crate with a cask opens the cask; false when it did.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BeforeHammerAlt(ShipItemHammer hammer)
        {
            ShipItem item = hammer.held != null ? hammer.held.GetPointedAtItem() : null;
            if (item == null || !_casks.TryGetValue(VittlesPlugin.Id(item), out Cask cask) || !cask.closed) return true;
            cask.closed = false;
            return false;
        }

        /// <summary>The alternative action on a brine pot pours the brine out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PotAlt(ShipItemSoup pot)
        {
            if (_brine.Remove(VittlesPlugin.Id(pot))) pot.currentWater = 0f;
        }

        /// <summary>The packed meat's clocks count the hours (a game hour is a minute here).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            foreach (Clock clock in _clocks.Values) clock.hours += Time.deltaTime / 60f;
        }

        /// <summary>The soak places in the pot (its cook triggers that are not a stove's).</summary>
        public static List<StoveCookTrigger> SoakPlaces(ShipItemSoup pot, bool includeInactive)
        {
            var places = new List<StoveCookTrigger>();
            foreach (StoveCookTrigger trigger in pot.GetComponentsInChildren<StoveCookTrigger>(includeInactive))
                if (trigger.stove == null) places.Add(trigger);
            return places;
        }

        /// <summary>Stands the food in the pot's soak place.</summary>
        public static void Stand(StoveCookTrigger place, ShipItemFood food, ShipItemSoup pot)
        {
            place.currentFood = food.GetComponent<CookableFood>();
            food.transform.SetParent(pot.transform, true);
            food.transform.position = place.transform.position;
        }

        /// <summary>The food's name for many of it.</summary>
        public static string Plural(string food) => food.EndsWith("s") ? food : food + "s";

        /// <summary>The prefab of the sealed crate's food, by its name.</summary>
        public static GameObject ProtoOf(Sealed content)
        {
            foreach (GameObject prefab in PrefabsDirectory.instance.directory)
                if (prefab != null && prefab.name == content.food) return prefab;
            return null;
        }
    }

    /// <summary>Crates of the mod's provisions.</summary>
    public static class Crates
    {
        /// <summary>The provision kind a crate holds, or -1.</summary>
        public static int KindIn(ShipItem crate)
        {
            ShipItemFood food = crate.GetComponentInChildren<ShipItemFood>();
            return food != null ? SailwindProvisions.Provisions.FoodKindOf(food.gameObject) : -1;
        }

        /// <summary>Fits the crate to hold that many of the kind.</summary>
        public static void Fit(GameObject crate, int kind, int count)
        {
            ShipItem item = crate.GetComponent<ShipItem>();
            item.amount = count;
            item.name = "crate of " + SailwindProvisions.Provisions.Names[Mathf.Clamp(kind, 0, SailwindProvisions.Provisions.Names.Length - 1)];
        }
    }

    /// <summary>The mod's patch helpers.</summary>
    public static class Patches
    {
        /// <summary>The pointer points at the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PointedAt(GoPointer pointer, PickupableItem item) => pointer != null && item != null && pointer.GetPointedAtItem() == item;

        /// <summary>Taking a baked piece out of a pot; false when one was taken (the pot stays).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BakePickUp(GoPointer pointer, PickupableItem item, bool alt)
        {
            if (!alt || !(item is ShipItemSoup pot)) return true;
            int id = VittlesPlugin.Id(pot);
            if (!Bake._loads.TryGetValue(id, out Bake.Load load) || load.progress < 1f || load.kinds.Count == 0) return true;
            load.kinds.RemoveAt(load.kinds.Count - 1);
            return false;
        }
    }
}

namespace SailwindProvisions
{
    /// <summary>The provisions table: the kinds of food by name.</summary>
    public static class Provisions
    {
        /// <summary>The kinds; 2 (rum-soaked fruit) and 6 (grog) make grog.</summary>
        internal static readonly string[] Names = { "bread", "salt pork", "fruit", "cheese", "fish", "rice", "grog" };

        /// <summary>The kind of the food, by its name, or -1.</summary>
        public static int FoodKindOf(GameObject food) => System.Array.IndexOf(Names, food.name.Replace("(Clone)", "").Trim());
    }
}
