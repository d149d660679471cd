// Stand-in for the game's pipe (Assembly-CSharp): the smoke that rises from its bowl, and its
// inhaling and lighting sounds.
using UnityEngine;

public class ShipItemPipe : ShipItem
{
    /// <summary>The smoke rising from the bowl, a particle system at the bowl; null on a pipe without one.</summary>
    private ParticleSystem smokeParticles;

    /// <summary>The draw on the pipe, playing while the player inhales.</summary>
    private AudioSource inhaleAudio;

    /// <summary>The spark of a match lighting the bowl.</summary>
    private AudioSource sparkAudio;
}
