// Stand-in for the Viking Horn plug-in (a BepInEx plug-in, assembly HornMod): a horn to blow on deck.
// The horn takes the chronometer's slot (6) of the game's prefab directory, so a new world has one on
// the boat. Held, it is blown while the use button (the game's Activate input) is held, as the game's
// own horn is: each frame its ExtraLateUpdate notes the blowing (usando) and plays its long note on
// its own audio source at the horn's volume (volumenOriginal, the source's volume as it woke), or
// stops it.
using BepInEx;
using UnityEngine;

[BepInPlugin("com.hornmod.vikinghorn", "Viking Horn", "1.0.0")]
public class HornPlugin : BaseUnityPlugin
{
    /// <summary>How loud the horn sounds to the one who blows it.</summary>
    private const float HornVolume = 0.8f;

    private void Awake() => PlaceHorn();

    // The title scene (and so the directory) is built again after a world is left.
    private void Update() => PlaceHorn();

    private static void PlaceHorn()
    {
        PrefabsDirectory directory = PrefabsDirectory.instance;
        if (directory == null || directory.shipItems[6] is HornItem) return;
        HornItem item = directory.Replace<HornItem>(6, "horn");
        AudioSource sound = item.gameObject.AddComponent<AudioSource>();
        sound.playOnAwake = false;
        sound.clip = AudioClip.Create("horn blast", 44100, 1, 44100, false);
        sound.loop = true;
        sound.volume = HornVolume;
    }
}

/// <summary>The horn: it sounds while the player holding it blows.</summary>
public class HornItem : ShipItem
{
    /// <summary>The horn is being blown.</summary>
    public bool usando;

    /// <summary>The horn's own volume, that each blast starts at.</summary>
    public float volumenOriginal;

    private void Start() => volumenOriginal = GetComponent<AudioSource>().volume;

    public override void ExtraLateUpdate()
    {
        usando = held != null && GameInput.GetKey(InputName.Activate);
        AudioSource sound = GetComponent<AudioSource>();
        if (usando && !sound.isPlaying)
        {
            sound.volume = volumenOriginal;
            sound.Play();
        }
        else if (!usando && sound.isPlaying)
        {
            sound.Stop();
        }
    }
}
