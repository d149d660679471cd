// Stand-in for the game's swimming (PlayerSwimming, in Assembly-CSharp): the behaviour on the player
// that says whether it swims. The player swims while its body's middle (its transform) is at or
// below the surface of the sea, which the stand-in's Crest ocean keeps flat; there is no swimming
// without an ocean (on the title screen).
using UnityEngine;

public class PlayerSwimming : MonoBehaviour
{
    /// <summary>The player is in the water.</summary>
    public static bool swimming;

    private readonly Crest.SampleHeightHelper _water = new Crest.SampleHeightHelper();

    private void Update()
    {
        _water.Init(transform.position);
        swimming = Crest.OceanRenderer.Instance != null && _water.Sample(out float surface) && transform.position.y <= surface;
    }

    private void OnDestroy() => swimming = false;
}
