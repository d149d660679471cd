// Stand-in for the game's footsteps (Assembly-CSharp): the player's step source and the clip a step
// plays, one for planks and one for the rest. Missing art: the clips are silent.
using UnityEngine;

public class StepSounds : MonoBehaviour
{
    /// <summary>The local player's step source; the plug-in copies its mixer group.</summary>
    public static AudioSource StepTemplate;

    private static AudioClip _wood;
    private static AudioClip _ground;

    private void Awake() => StepTemplate = gameObject.AddComponent<AudioSource>();

    /// <summary>A step on wood (a deck, a ladder) or on the ground.</summary>
    public static AudioClip PickClipForAction(bool wood)
    {
        if (wood) return _wood ?? (_wood = AudioClip.Create("step wood", 4410, 1, 44100, false));
        return _ground ?? (_ground = AudioClip.Create("step ground", 4410, 1, 44100, false));
    }
}
