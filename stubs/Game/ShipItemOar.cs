// Stand-in for the game's oar (Assembly-CSharp): where its blade meets the water, the wake it
// makes there, and the boat speed past which a stroke no longer pushes.
using UnityEngine;

public class ShipItemOar : ShipItem
{
    /// <summary>The point where the blade meets the water.</summary>
    public Transform waterPos;

    /// <summary>The splash and wake at the blade.</summary>
    public ParticleSystem wakeParticles;

    /// <summary>How far ahead of its own transform the blade meets the water, in metres.</summary>
    public float waterPosDistance;

    /// <summary>The wake's height above the water surface, in metres.</summary>
    public float waterPosHeight;

    /// <summary>Samples the water height under the blade; made on first use.</summary>
    public Crest.SampleHeightHelper height;

    /// <summary>The boat speed, in metres a second, at which a stroke stops pushing.</summary>
    public float maxBoatSpeed;
}
