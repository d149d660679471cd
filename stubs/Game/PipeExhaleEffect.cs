// Stand-in for the game's pipe exhale (Assembly-CSharp): the smoke the player breathes out after
// drawing on a pipe, a particle system (with its renderer and material) in front of the face, and
// its sound.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PipeExhaleEffect : MonoBehaviour
{
    public static PipeExhaleEffect instance;

    /// <summary>The breath out; missing art, a silent clip.</summary>
    private AudioSource audio;

    private void Awake()
    {
        instance = this;
        audio = gameObject.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.clip = AudioClip.Create("pipe exhale", 44100, 1, 44100, false);
    }

    /// <summary>The player breathes out the smoke of a draw; a longer draw is louder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Exhale(float strength)
    {
        audio.volume = Mathf.Clamp01(strength);
        audio.Play();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
