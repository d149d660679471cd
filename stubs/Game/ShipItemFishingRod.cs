// Stand-in for the game's fishing rod (ShipItemFishingRod, in Assembly-CSharp): the cast in flight
// (throwing) and the reel's sound, as far as the plug-in reads them. The stand-in world has no rod.
using UnityEngine;

public class ShipItemFishingRod : ShipItem
{
    /// <summary>The reel's whirr, playing while the line is reeled in.</summary>
    private AudioSource reelAudio;

    /// <summary>The cast is in flight.</summary>
    private bool throwing;
}
