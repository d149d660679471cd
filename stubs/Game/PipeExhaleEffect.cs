// Stand-in for the game's pipe exhale (Assembly-CSharp): the smoke the player breathes out after
// drawing on a pipe, a particle system (with its renderer and material) in front of the face.
using UnityEngine;

public class PipeExhaleEffect : MonoBehaviour
{
    public static PipeExhaleEffect instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
