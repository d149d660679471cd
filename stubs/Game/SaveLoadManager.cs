// Stand-in for the game's save manager (Assembly-CSharp): the save slots 0..6 are files
// "slot{N}.save" in the game folder's "saves" folder. LoadGame builds the world from a slot (a new
// world when the slot is empty): the player aboard the boat (PlayerEmbarkerNew; its controllers are
// Refs.charController and Refs.ovrController; its PlayerCrouching lowers the head; its PlayerNeeds; its PlayerSwimming),
// the boat with its deck (whose floor is a BoxCollider), its rail, its bed, its embark trigger, its rigid body
// (afloat: the water holds it up) and the items on it, the sun, the storms (WeatherStorms), the sea
// (the Crest ocean, flat), the port's townsfolk
// (TownNPCSpawner), market (IslandMarket) and the forage spots ashore (ItemSpawners); SaveGame writes
// the world back to the loaded slot.
// The boat also has some water aboard (its BoatDamage), a bilge pump, a worn sail and a bowsprit
// the shipyard can change (its SaveableBoatCustomization); the port has a shipyard, a shopkeeper,
// whose goods are not saved until bought, and a dog for sale; a new game starts with a purse.
// The market's port and the far port each have a mission office (PortDude).
//
// The real game's save is a BinaryFormatter stream, which .NET 10 lacks; this one is a plain
// BinaryWriter stream with the same first five bytes (little-endian, strings length-prefixed):
//   00 01 00 00 00                     the start of a BinaryFormatter stream
//   string "SailwindSave", int32 2     format name and version
//   int32 day
//   int32 count, then per SaveObjectData:  int32 sceneIndex, float x y z, float qx qy qz qw,
//                                          bool hasCustomization, [int32 count, int32 option...]
//   int32 count, then per SavePrefabData:  int32 prefabIndex, int32 instanceId, int32 itemParentObject,
//                                          float x y z, float qx qy qz qw, float amount, float health
//   int32 count, then per modData entry:   string key, bool hasValue, [string value]
//   int32 count, then per market:          int32 portIndex, float traded, int32 goods, float supply...
//   zero bytes up to 64 bytes in all, if shorter
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class SaveLoadManager : MonoBehaviour
{
    public const int SlotCount = 7;

    /// <summary>The first bytes of every save file.</summary>
    private static readonly byte[] StreamStart = { 0x00, 0x01, 0x00, 0x00, 0x00 };
    private const string FormatName = "SailwindSave";
    private const int FormatVersion = 2;
    private const int MinimumLength = 64;

    /// <summary>The boat's scene index.</summary>
    private const int BoatIndex = 1;
    private static readonly Vector3 DeckHeight = new Vector3(0f, 1f, 0f);
    private static readonly Vector3 PlayerOnDeck = new Vector3(0f, 0.9f, -2f);
    /// <summary>Where the port's market stands, beside its townsfolk.</summary>
    private static readonly Vector3 MarketStall = new Vector3(120f, 0f, 86f);
    /// <summary>The boat's mass in kg, and its moment of inertia in kg m² (a 3 by 8 m hull).</summary>
    private const float BoatMass = 200f;
    private const float BoatInertia = 1200f;

    /// <summary>How long GameState.justStarted stays set once play begins, in seconds.</summary>
    private const float JustStartedSeconds = 2f;

    public static SaveLoadManager instance;

    /// <summary>The folder of the slot files, &lt;game&gt;/saves; the game executable sets it at start.</summary>
    public static string SaveFolder;

    /// <summary>The slot of the loaded world; -1 while none is loaded.</summary>
    public int currentSlot = -1;

    /// <summary>The save being loaded; LoadModData reads it.</summary>
    private SaveContainer _loading;
    private int _loadFrame;
    private float _playingSince;

    private void Awake()
    {
        instance = this;
        // The title scene starts with no world in play.
        GameState.playing = false;
        GameState.currentlyLoading = false;
        GameState.currentBoat = null;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The file of save slot <paramref name="slot"/> (0..6).</summary>
    public static string SlotPath(int slot)
    {
        if (slot < 0 || slot >= SlotCount) throw new ArgumentException("no save slot " + slot + " (slots are 0 to " + (SlotCount - 1) + ")");
        if (string.IsNullOrEmpty(SaveFolder)) throw new InvalidOperationException("SaveLoadManager.SaveFolder is not set");
        return Path.Combine(SaveFolder, "slot" + slot + ".save");
    }

    /// <summary>The slot saved last (its file is the newest), or 0 when no slot has a save.</summary>
    public static int LastUsedSlot
    {
        get
        {
            int last = 0;
            DateTime newest = DateTime.MinValue;
            for (int slot = 0; slot < SlotCount; slot++)
            {
                string path = SlotPath(slot);
                if (!File.Exists(path)) continue;
                DateTime written = File.GetLastWriteTimeUtc(path);
                if (written > newest)
                {
                    newest = written;
                    last = slot;
                }
            }
            return last;
        }
    }

    /// <summary>
    /// Loads save slot <paramref name="slot"/>, or a new world when the slot has no file, and hides the
    /// title menu. The world is built before this returns; GameState.currentlyLoading stays set until the
    /// next frame, when GameState.playing is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(int slot)
    {
        string path = SlotPath(slot);
        bool saved = File.Exists(path);
        SaveContainer save = saved ? ReadSlot(path) : NewWorld();
        // A new game starts with a new sailor's purse.
        if (!saved) PlayerGold.currency = new[] { 100, 0, 0 };
        GameState.playing = false;
        GameState.currentlyLoading = true;
        GameState.justStarted = true;
        currentSlot = slot;
        _loading = save;
        _loadFrame = Time.frameCount;
        StartMenu menu = FindObjectOfType<StartMenu>();
        if (menu != null) menu.DisableStartMenu();
        BuildWorld(save);
        LoadModData();
        _loading = null;
        Debug.Log("[SaveLoadManager] loaded slot " + slot + (saved ? " from " + path : " as a new world"));
    }

    /// <summary>Sets GameState.modData to the strings of the save being loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
        if (_loading == null) return;
        GameState.modData = new Dictionary<string, string>(_loading.modData ?? new Dictionary<string, string>());
    }

    /// <summary>Writes the world to the loaded slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (currentSlot < 0 || !GameState.playing) throw new InvalidOperationException("no world is being played");
        Directory.CreateDirectory(SaveFolder);
        WriteSlot(SlotPath(currentSlot), CaptureWorld());
    }

    /// <summary>The saveable scene object with that scene index, or null.</summary>
    public SaveableObject GetObject(int sceneIndex)
    {
        foreach (SaveableObject saveable in FindObjectsOfType<SaveableObject>())
            if (saveable.sceneIndex == sceneIndex) return saveable;
        return null;
    }

    private void Update()
    {
        if (GameState.currentlyLoading)
        {
            if (Time.frameCount <= _loadFrame) return;
            GameState.currentlyLoading = false;
            GameState.playing = true;
            _playingSince = Time.unscaledTime;
        }
        else if (GameState.justStarted && GameState.playing && Time.unscaledTime - _playingSince >= JustStartedSeconds)
        {
            GameState.justStarted = false;
        }
    }

    /// <summary>A new world: day 1, the boat at the origin and the crate, bottle, lantern, oar, bread and chronometer on its deck.</summary>
    private static SaveContainer NewWorld()
    {
        var save = new SaveContainer();
        save.savedObjects.Add(new SaveObjectData { sceneIndex = BoatIndex, position = Vector3.zero, rotation = Quaternion.identity });
        NewItem(save, 0, new Vector3(0f, 0.25f, 1f));
        NewItem(save, 1, new Vector3(0.6f, 0.1f, 0f));
        NewItem(save, 2, new Vector3(-0.6f, 0.15f, -0.5f));
        NewItem(save, 3, new Vector3(0f, 0.05f, 2.5f));
        NewItem(save, 4, new Vector3(0.6f, 0.05f, 1f));
        NewItem(save, 6, new Vector3(-0.6f, 0.05f, 1.5f));
        return save;
    }

    private static void NewItem(SaveContainer save, int prefabIndex, Vector3 onDeck)
    {
        ShipItem prefab = PrefabsDirectory.instance.shipItems[prefabIndex];
        save.savedPrefabs.Add(new SavePrefabData
        {
            prefabIndex = prefabIndex,
            instanceId = save.savedPrefabs.Count + 1,
            itemParentObject = BoatIndex,
            position = DeckHeight + onDeck,
            rotation = Quaternion.identity,
            amount = prefab.amount,
            health = prefab.health,
        });
    }

    /// <summary>Replaces the items, places the boat and the player, and sets the day.</summary>
    private void BuildWorld(SaveContainer save)
    {
        foreach (SaveablePrefab item in FindObjectsOfType<SaveablePrefab>()) DestroyImmediate(item.gameObject);
        GameState.day = save.day;

        SaveableObject boat = GetObject(BoatIndex) ?? NewBoat();
        foreach (SaveObjectData data in save.savedObjects)
        {
            SaveableObject target = GetObject(data.sceneIndex);
            if (target == null) continue;
            target.transform.position = data.position;
            target.transform.rotation = data.rotation;
            if (data.customization != null) target.GetComponent<SaveableBoatCustomization>()?.LoadData(data.customization);
        }

        GameObject[] prefabs = PrefabsDirectory.instance.directory;
        foreach (SavePrefabData data in save.savedPrefabs)
        {
            if (data.prefabIndex < 0 || data.prefabIndex >= prefabs.Length || prefabs[data.prefabIndex] == null)
            {
                Debug.LogWarning("[SaveLoadManager] item " + data.instanceId + " has no prefab " + data.prefabIndex);
                continue;
            }
            GameObject prefab = prefabs[data.prefabIndex];
            GameObject item = Instantiate(prefab);
            item.name = prefab.name;
            item.transform.position = data.position;
            item.transform.rotation = data.rotation;
            SaveableObject parent = data.itemParentObject >= 0 ? GetObject(data.itemParentObject) : null;
            if (parent != null) item.transform.SetParent(DeckOf(parent), true);
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            saveable.prefabIndex = data.prefabIndex;
            saveable.instanceId = data.instanceId;
            ShipItem ship = item.GetComponent<ShipItem>();
            if (ship != null)
            {
                ship.amount = data.amount;
                ship.health = data.health;
            }
            item.SetActive(true);
        }

        if (Sun.sun == null) new GameObject("sun").AddComponent<Sun>();
        if (WeatherStorms.instance == null) new GameObject("weather").AddComponent<WeatherStorms>();
        // The sea, flat at sea level (the ocean object's height, 0), where the boat floats.
        if (Crest.OceanRenderer.Instance == null) new GameObject("ocean").AddComponent<Crest.OceanRenderer>();
        GameObject player = GameObject.FindWithTag("Player") ?? NewPlayer();
        SetRefs(player);
        Transform deck = DeckOf(boat);
        player.transform.position = deck.TransformPoint(PlayerOnDeck);
        player.transform.rotation = boat.transform.rotation;
        // On the deck the player is inside the boat's embark trigger, which takes it aboard.
        var embark = boat.GetComponentInChildren<BoatEmbarkCollider>();
        player.GetComponent<PlayerEmbarkerNew>().ObserverTriggerEnter(embark.GetComponent<Collider>());
        TownNPCSpawner.Populate();
        IslandMarket.Populate(MarketStall);
        foreach (SaveMarketData data in save.markets)
        {
            IslandMarket market = data.portIndex >= 0 && data.portIndex < Port.ports.Length ? Port.ports[data.portIndex].GetComponent<IslandMarket>() : null;
            if (market == null) continue;
            System.Array.Copy(data.supply, market.currentSupply, Mathf.Min(data.supply.Length, market.currentSupply.Length));
            market.debugTotalGoodsTraded = data.traded;
        }
        Shipyard.Populate();
        Shopkeeper.Populate();
        Dog.Populate();
        ItemSpawners.Populate();
        PortDude.Populate();
    }

    /// <summary>
    /// The player's body, with the camera, the ears, the pointer and the mouth at its head, its embarker and its two
    /// controllers (the CharacterController it walks with and the OVRPlayerController that moves it),
    /// both on: the player has control; its footsteps and its belt of five slots.
    /// </summary>
    private static GameObject NewPlayer()
    {
        var player = new GameObject("player") { tag = "Player" };
        var head = new GameObject("player camera", typeof(Camera), typeof(AudioListener), typeof(GoPointer)) { tag = "MainCamera" };
        head.transform.SetParent(player.transform, false);
        head.transform.localPosition = new Vector3(0f, 0.95f, 0f);
        var mouth = new GameObject("player mouth", typeof(MouthCol));
        mouth.transform.SetParent(head.transform, false);
        mouth.transform.localPosition = new Vector3(0f, -0.1f, 0.1f);
        // The smoke breathed out after a draw on a pipe, before the mouth.
        new GameObject("player exhale", typeof(PipeExhaleEffect)).transform.SetParent(mouth.transform, false);
        player.AddComponent<PlayerEmbarkerNew>();
        CharacterController body = player.AddComponent<CharacterController>();
        body.height = 1.8f;
        body.radius = 0.3f;
        player.AddComponent<OVRPlayerController>();
        player.AddComponent<PlayerCrouching>();
        player.AddComponent<StepSounds>();
        player.AddComponent<PlayerSwimming>();
        // The belt at the hips, its slots side by side.
        var belt = new GameObject("belt");
        belt.transform.SetParent(player.transform, false);
        for (int i = 0; i < 5; i++)
        {
            var slot = new GameObject("belt slot " + i);
            slot.transform.SetParent(belt.transform, false);
            slot.AddComponent<GPButtonInventorySlot>().slotIndex = i;
        }
        player.AddComponent<PlayerNeeds>();
        return player;
    }

    /// <summary>Points Refs at the player's parts, as the game's references do once a world is loaded.</summary>
    private static void SetRefs(GameObject player)
    {
        Refs.charController = player.GetComponent<CharacterController>();
        Refs.ovrController = player.GetComponent<OVRPlayerController>();
        Refs.playerMouthCol = player.GetComponentInChildren<MouthCol>();
        PlayerEmbarkerNew embarker = player.GetComponent<PlayerEmbarkerNew>();
        Refs.observerMirror = embarker.playerObserver;
        // The world the islands lie in, which the game's floating origin moves; the stand-in's
        // stays at the origin, and the player walks ashore in the scene itself.
        Refs.shiftingWorld = embarker.shiftingWorld != null ? embarker.shiftingWorld
            : (GameObject.Find("shifting world") ?? new GameObject("shifting world")).transform;
    }

    private static SaveableObject NewBoat()
    {
        var boat = new GameObject("boat");
        var deck = new GameObject("deck");
        deck.transform.SetParent(boat.transform, false);
        deck.transform.localPosition = DeckHeight;
        // The deck's floor, a plank box whose top is the deck's surface, for the physics queries.
        var floor = new GameObject("deck floor", typeof(BoxCollider));
        floor.transform.SetParent(deck.transform, false);
        BoxCollider plank = floor.GetComponent<BoxCollider>();
        plank.center = new Vector3(0f, -0.05f, 0f);
        plank.size = new Vector3(3f, 0.1f, 8f);
        // The starboard rail along the deck's edge, a metre high, that a player leans on.
        var rail = new GameObject("rail", typeof(BoxCollider));
        rail.transform.SetParent(deck.transform, false);
        BoxCollider bulwark = rail.GetComponent<BoxCollider>();
        bulwark.center = new Vector3(1.55f, 0.5f, 0f);
        bulwark.size = new Vector3(0.1f, 1f, 8f);
        // The embark trigger over the deck, whose walk collider is the deck itself.
        var embark = new GameObject("embark collider", typeof(Collider)) { tag = "EmbarkCol" };
        embark.transform.SetParent(boat.transform, false);
        embark.transform.localPosition = DeckHeight;
        embark.AddComponent<BoatEmbarkCollider>().walkCollider = deck.transform;
        // The hull's body, which oars push. The water holds it up: the stand-in has no buoyancy,
        // so the body has no gravity, and the water's drag slows it.
        Rigidbody body = boat.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.mass = BoatMass;
        body.inertia = BoatInertia;
        body.drag = 0.5f;
        body.angularDrag = 0.5f;
        var bed = new GameObject("bed");
        bed.transform.SetParent(deck.transform, false);
        bed.transform.localPosition = new Vector3(0f, 0.3f, 3f);
        bed.AddComponent<Bed>();
        // The hull has taken some water, which its bilge pump at the stern lifts out.
        BoatDamage damage = boat.AddComponent<BoatDamage>();
        damage.waterLevel = 0.3f;
        var pump = new GameObject("bilge pump");
        pump.transform.SetParent(deck.transform, false);
        pump.transform.localPosition = new Vector3(0.8f, 0.4f, -3f);
        pump.AddComponent<BilgePump>().damage = damage;
        // The sail on its mast, worn in places by the boat's voyages.
        var sail = new GameObject("sail");
        sail.transform.SetParent(deck.transform, false);
        sail.transform.localPosition = new Vector3(0f, 4f, 0.5f);
        sail.AddComponent<Sail>().damage = new[] { 0.2f, 0f, 0.5f, 0f, 0.1f, 0f };
        NewGear(boat, deck);
        // The bowsprit at the bow, short or long as the shipyard fits it; a new boat has the short one.
        var bowsprit = new GameObject("bowsprit");
        bowsprit.transform.SetParent(boat.transform, false);
        bowsprit.transform.localPosition = new Vector3(0f, 1.5f, 4.5f);
        new GameObject("short bowsprit").transform.SetParent(bowsprit.transform, false);
        new GameObject("long bowsprit").transform.SetParent(bowsprit.transform, false);
        BoatPart part = bowsprit.AddComponent<BoatPart>();
        part.SetActiveOption(0);
        boat.AddComponent<SaveableBoatCustomization>().parts = new[] { part };
        boat.AddComponent<BoatRefs>();
        SaveableObject saveable = boat.AddComponent<SaveableObject>();
        saveable.sceneIndex = BoatIndex;
        return saveable;
    }

    /// <summary>
    /// The boat's gear: the anchor at its hawse over the bow, a mooring rope at the stern, the wheel aft on the deck with the
    /// rudder at the stern, the winch of the main sheet with its crank, and a trapdoor in the deck.
    /// </summary>
    private static void NewGear(GameObject boat, GameObject deck)
    {
        var hawse = new GameObject("hawse");
        hawse.transform.SetParent(boat.transform, false);
        hawse.transform.localPosition = new Vector3(0f, 1.3f, 4.2f);
        var anchor = new GameObject("anchor", typeof(Rigidbody));
        anchor.transform.SetParent(boat.transform, false);
        anchor.transform.localPosition = hawse.transform.localPosition;
        anchor.GetComponent<Rigidbody>().isKinematic = true;
        anchor.AddComponent<Anchor>().hawse = hawse.transform;
        var mooring = new GameObject("mooring rope");
        mooring.transform.SetParent(boat.transform, false);
        mooring.transform.localPosition = new Vector3(0.8f, 1.3f, -4f);
        mooring.AddComponent<PickupableBoatMooringRope>();

        var rudder = new GameObject("rudder");
        rudder.transform.SetParent(boat.transform, false);
        rudder.transform.localPosition = new Vector3(0f, 0f, -4.2f);
        var wheel = new GameObject("wheel");
        wheel.transform.SetParent(deck.transform, false);
        wheel.transform.localPosition = new Vector3(0f, 0.9f, -3.2f);
        wheel.AddComponent<GPButtonSteeringWheel>().rudder = rudder.transform;

        var sheet = new GameObject("main sheet", typeof(RopeController));
        sheet.transform.SetParent(boat.transform, false);
        var winch = new GameObject("winch");
        winch.transform.SetParent(deck.transform, false);
        winch.transform.localPosition = new Vector3(1.2f, 0.5f, -1.5f);
        var crank = new GameObject("winch crank");
        crank.transform.SetParent(winch.transform, false);
        GPButtonRopeWinch gear = winch.AddComponent<GPButtonRopeWinch>();
        gear.rope = sheet.GetComponent<RopeController>();
        gear.crank = crank.transform;

        var hatch = new GameObject("trapdoor");
        hatch.transform.SetParent(deck.transform, false);
        hatch.transform.localPosition = new Vector3(-0.9f, 0f, 2f);
        hatch.AddComponent<GPButtonTrapdoor>();
    }

    /// <summary>Where items on the object lie: its "deck" child, else the object.</summary>
    private static Transform DeckOf(SaveableObject saveable) => saveable.transform.Find("deck") ?? saveable.transform;

    private SaveContainer CaptureWorld()
    {
        var save = new SaveContainer
        {
            day = GameState.day,
            modData = new Dictionary<string, string>(GameState.modData ?? new Dictionary<string, string>()),
        };
        foreach (SaveableObject saveable in FindObjectsOfType<SaveableObject>())
            save.savedObjects.Add(new SaveObjectData
            {
                sceneIndex = saveable.sceneIndex,
                position = saveable.transform.position,
                rotation = saveable.transform.rotation,
                customization = saveable.GetComponent<SaveableBoatCustomization>()?.GetData(),
            });
        foreach (Port port in Port.ports ?? new Port[0])
        {
            IslandMarket market = port != null ? port.GetComponent<IslandMarket>() : null;
            if (market != null)
                save.markets.Add(new SaveMarketData
                {
                    portIndex = port.portIndex, supply = (float[])market.currentSupply.Clone(), traded = market.debugTotalGoodsTraded,
                });
        }
        foreach (SaveablePrefab saveable in FindObjectsOfType<SaveablePrefab>())
        {
            // An item with no id is still a forage spot's, which grows it again after a load.
            if (saveable.instanceId == 0) continue;
            Transform parent = saveable.transform.parent;
            SaveableObject on = parent != null ? parent.GetComponentInParent<SaveableObject>() : null;
            ShipItem ship = saveable.GetComponent<ShipItem>();
            // A shop's good is the shop's until it is bought; the shop stocks it again on a load.
            if (ship != null && !ship.sold) continue;
            save.savedPrefabs.Add(new SavePrefabData
            {
                prefabIndex = saveable.prefabIndex,
                instanceId = saveable.instanceId,
                itemParentObject = on != null ? on.sceneIndex : -1,
                position = saveable.transform.position,
                rotation = saveable.transform.rotation,
                amount = ship != null ? ship.amount : 0f,
                health = ship != null ? ship.health : 0f,
            });
        }
        return save;
    }

    /// <summary>Reads a save file; throws InvalidDataException when it is not one.</summary>
    public static SaveContainer ReadSlot(string path)
    {
        using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
        {
            try
            {
                byte[] start = reader.ReadBytes(StreamStart.Length);
                for (int i = 0; i < StreamStart.Length; i++)
                    if (start.Length != StreamStart.Length || start[i] != StreamStart[i]) throw new InvalidDataException(path + " is not a save file");
                if (reader.ReadString() != FormatName) throw new InvalidDataException(path + " is not a save file");
                int version = reader.ReadInt32();
                if (version != FormatVersion) throw new InvalidDataException(path + " has save format " + version + ", not " + FormatVersion);
                var save = new SaveContainer { day = reader.ReadInt32() };
                for (int n = Count(reader); n > 0; n--)
                    save.savedObjects.Add(new SaveObjectData
                    {
                        sceneIndex = reader.ReadInt32(),
                        position = ReadVector(reader),
                        rotation = ReadRotation(reader),
                        customization = reader.ReadBoolean() ? ReadCustomization(reader) : null,
                    });
                for (int n = Count(reader); n > 0; n--)
                    save.savedPrefabs.Add(new SavePrefabData
                    {
                        prefabIndex = reader.ReadInt32(),
                        instanceId = reader.ReadInt32(),
                        itemParentObject = reader.ReadInt32(),
                        position = ReadVector(reader),
                        rotation = ReadRotation(reader),
                        amount = reader.ReadSingle(),
                        health = reader.ReadSingle(),
                    });
                for (int n = Count(reader); n > 0; n--)
                {
                    string key = reader.ReadString();
                    save.modData[key] = reader.ReadBoolean() ? reader.ReadString() : null;
                }
                for (int n = Count(reader); n > 0; n--)
                {
                    var market = new SaveMarketData { portIndex = reader.ReadInt32(), traded = reader.ReadSingle() };
                    market.supply = new float[Count(reader)];
                    for (int i = 0; i < market.supply.Length; i++) market.supply[i] = reader.ReadSingle();
                    save.markets.Add(market);
                }
                return save;
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException(path + " ends inside the save");
            }
        }
    }

    private static void WriteSlot(string path, SaveContainer save)
    {
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(StreamStart);
            writer.Write(FormatName);
            writer.Write(FormatVersion);
            writer.Write(save.day);
            writer.Write(save.savedObjects.Count);
            foreach (SaveObjectData data in save.savedObjects)
            {
                writer.Write(data.sceneIndex);
                Write(writer, data.position);
                Write(writer, data.rotation);
                writer.Write(data.customization != null);
                if (data.customization != null)
                {
                    int[] options = data.customization.partActiveOptions ?? new int[0];
                    writer.Write(options.Length);
                    foreach (int option in options) writer.Write(option);
                }
            }
            writer.Write(save.savedPrefabs.Count);
            foreach (SavePrefabData data in save.savedPrefabs)
            {
                writer.Write(data.prefabIndex);
                writer.Write(data.instanceId);
                writer.Write(data.itemParentObject);
                Write(writer, data.position);
                Write(writer, data.rotation);
                writer.Write(data.amount);
                writer.Write(data.health);
            }
            writer.Write(save.modData.Count);
            foreach (KeyValuePair<string, string> entry in save.modData)
            {
                writer.Write(entry.Key);
                writer.Write(entry.Value != null);
                if (entry.Value != null) writer.Write(entry.Value);
            }
            writer.Write(save.markets.Count);
            foreach (SaveMarketData market in save.markets)
            {
                writer.Write(market.portIndex);
                writer.Write(market.traded);
                writer.Write(market.supply.Length);
                foreach (float supply in market.supply) writer.Write(supply);
            }
            while (stream.Length < MinimumLength) writer.Write((byte)0);
            writer.Flush();
            File.WriteAllBytes(path, stream.ToArray());
        }
    }

    private static int Count(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > reader.BaseStream.Length) throw new InvalidDataException("a save list has " + count + " entries");
        return count;
    }

    private static SaveBoatCustomizationData ReadCustomization(BinaryReader reader)
    {
        var options = new int[Count(reader)];
        for (int i = 0; i < options.Length; i++) options[i] = reader.ReadInt32();
        return new SaveBoatCustomizationData { partActiveOptions = options };
    }

    private static Vector3 ReadVector(BinaryReader reader) =>
        new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    private static Quaternion ReadRotation(BinaryReader reader) =>
        new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    private static void Write(BinaryWriter writer, Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    private static void Write(BinaryWriter writer, Quaternion q)
    {
        writer.Write(q.x);
        writer.Write(q.y);
        writer.Write(q.z);
        writer.Write(q.w);
    }
}
