// Stand-in for the game's pipe (Assembly-CSharp): the smoke that rises from its bowl.
using UnityEngine;

public class ShipItemPipe : ShipItem
{
    /// <summary>The smoke rising from the bowl, a particle system at the bowl; null on a pipe without one.</summary>
    private ParticleSystem smokeParticles;
}
