// Stand-in for the game's mouth (MouthCol, in Assembly-CSharp): the collider at the player's face
// that food and drink are brought to, with the chewing and the swallowing sounds. Missing art: both
// sounds are silent clips.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MouthCol : MonoBehaviour
{
    /// <summary>Chewing, while the player eats.</summary>
    private AudioSource eatAudio;

    /// <summary>Swallowing, as the player drinks.</summary>
    private AudioSource drinkAudio;

    private void Awake()
    {
        eatAudio = NewSource("eat", 1.2f);
        drinkAudio = NewSource("drink", 1.5f);
    }

    /// <summary>A swallow; one that is still heard goes on rather than starting over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDrinkSound()
    {
        if (!drinkAudio.isPlaying) drinkAudio.Play();
    }

    /// <summary>
    /// The game's mouth eats the food held against it here. The stand-in's food is eaten by its
    /// own use (ShipItemFood.OnAltHeld), so nothing is brought to the mouth and the chewing sound
    /// stays silent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    private AudioSource NewSource(string clip, float seconds)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.clip = AudioClip.Create(clip, Mathf.RoundToInt(seconds * 44100), 1, 44100, false);
        return source;
    }
}
