// Stand-in for the game's interface sounds (Assembly-CSharp): it keeps the last interface sound
// asked for and plays nothing of it; the pour of a liquid plays on its own source. It holds the
// game's clips: one per UISounds value (uiSounds, by the value), the parchment's, the writing's,
// the pour's, the coins' and a small item's drop. Missing art: every clip is silent.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum UISounds
{
    PlayerClick,
    PlayerBack,
    exit,
    buttonForward,
    select_small,
    click_small,
    OpenChest,
    Planting,
    SwordConnect,
    SwordFlip,
    SwordMiss,
    SwordSwing,
    Writing,
    axe1,
    axeBreak,
    bilgePumpWork,
    knife,
    matchScratch,
    wood,
    write,
}

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;

    private AudioClip[] uiSounds;
    private AudioClip[] parchmentSounds;
    private AudioClip[] writingSounds;
    private AudioClip parchmentOpen;
    private AudioClip parchmentClose;
    private AudioClip liquidPour;
    private AudioClip gold;
    private AudioClip smallItemDrop;
    private AudioSource source;

    public UISounds LastSound { get; private set; }

    private void Awake()
    {
        instance = this;
        string[] names = Enum.GetNames(typeof(UISounds));
        uiSounds = new AudioClip[names.Length];
        for (int i = 0; i < names.Length; i++) uiSounds[i] = Silent(names[i], 0.3f);
        parchmentSounds = new[] { Silent("parchment 1", 0.4f), Silent("parchment 2", 0.4f), Silent("parchment 3", 0.4f) };
        writingSounds = new[] { Silent("writing 1", 0.5f), Silent("writing 2", 0.5f) };
        parchmentOpen = Silent("parchment open", 0.6f);
        parchmentClose = Silent("parchment close", 0.6f);
        liquidPour = Silent("liquid pour", 1.2f);
        gold = Silent("gold", 0.5f);
        smallItemDrop = Silent("small item drop", 0.3f);
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
    }

    /// <summary>A liquid poured from one container into another.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLiquidPourSound() => source.PlayOneShot(liquidPour, 1f);

    /// <summary>A small item set down or packed away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySmallItemDropSound() => source.PlayOneShot(smallItemDrop, 1f);

    private static AudioClip Silent(string name, float seconds) =>
        AudioClip.Create(name, Mathf.RoundToInt(seconds * 44100), 1, 44100, false);

    public void PlayUISound(UISounds sound, float volume, float pitch) => LastSound = sound;
}
