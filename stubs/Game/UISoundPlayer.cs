// Stand-in for the game's interface sounds (Assembly-CSharp): it keeps the last sound asked for
// and plays nothing.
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

    public UISounds LastSound { get; private set; }

    private void Awake() => instance = this;

    public void PlayUISound(UISounds sound, float volume, float pitch) => LastSound = sound;
}
