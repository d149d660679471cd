// Stand-in for the game's player controller (OVRPlayerController, in Assembly-CSharp): the
// behaviour on the player that turns the movement input into the body's motion through its
// CharacterController. The stand-in does not walk: it holds the motion it would apply next (the
// private MoveThrottle), and a body aboard a boat or over a floor stays where it is put, on the
// ground. Over open water nothing holds the body up: it falls, off the ground, until the sea holds
// it at the surface. It is on or off as the game gives or takes the player's control.
using UnityEngine;

public class OVRPlayerController : MonoBehaviour
{
    /// <summary>The motion the controller adds next frame; the game keeps it private (mods reach it by reflection).</summary>
#pragma warning disable CS0169
    private Vector3 MoveThrottle;
#pragma warning restore CS0169

    /// <summary>How fast the body falls, in m/s.</summary>
    private float _fallSpeed;
    private readonly Crest.SampleHeightHelper _water = new Crest.SampleHeightHelper();

    private void Update()
    {
        Vector3 at = transform.position;
        _water.Init(at);
        float surface = 0f;
        bool falling = GameState.currentBoat == null && Crest.OceanRenderer.Instance != null && _water.Sample(out surface)
            && at.y > surface && !Physics.Raycast(at, Vector3.down, out _, float.PositiveInfinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        CharacterController body = GetComponent<CharacterController>();
        if (body != null) body.isGrounded = !falling;
        if (!falling)
        {
            _fallSpeed = 0f;
            return;
        }
        _fallSpeed -= Physics.gravity.y * Time.deltaTime;
        at.y = Mathf.Max(surface, at.y - _fallSpeed * Time.deltaTime);
        transform.position = at;
    }
}
