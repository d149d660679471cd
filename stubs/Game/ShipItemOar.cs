// Stand-in for the game's oar (ShipItemOar, in Assembly-CSharp): an item that rows the boat it is
// on. Each frame the player holds the use button (OnAltHeld) the stroke goes on (rowProgress), the
// blade's point (waterPos) is put waterPosDistance ahead of the oar on the water (sampled through
// Crest's height helper) plus waterPosHeight, and the boat's rigid body is pulled there along the
// oar, the less the nearer the boat is to maxBoatSpeed. As a push made each frame, the force is
// scaled by the frame's time.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemOar : ShipItem
{
    /// <summary>How long one stroke takes, in seconds.</summary>
    private const float StrokeSeconds = 1.5f;

    /// <summary>Where the blade meets the water; a child of the oar.</summary>
    public Transform waterPos;

    /// <summary>The wake the blade leaves.</summary>
    public ParticleSystem wakeParticles;

    /// <summary>How far ahead of the oar the blade dips, in metres.</summary>
    public float waterPosDistance = 1.5f;

    /// <summary>The blade's height over the water, in metres.</summary>
    public float waterPosHeight;

    /// <summary>Samples the water height under the blade; made on the first stroke.</summary>
    public Crest.SampleHeightHelper height;

    /// <summary>The boat speed, in m/s, at which a stroke no longer pulls.</summary>
    public float maxBoatSpeed = 4f;

    /// <summary>A stroke's pull on a boat at rest.</summary>
    public float rowForce = 5000f;

    /// <summary>The stroke's splash; null on an oar without one.</summary>
    public AudioSource audio;

    private bool isRowing;

    /// <summary>How far the stroke has gone, from 0 to 1.</summary>
    private float rowProgress;

    /// <summary>The player rows: the stroke goes on and the blade pulls the boat the oar is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltHeld()
    {
        SaveableObject boat = GetComponentInParent<SaveableObject>();
        Rigidbody body = boat != null ? boat.GetComponent<Rigidbody>() : null;
        isRowing = body != null && waterPos != null;
        if (!isRowing) return;
        rowProgress = Mathf.Repeat(rowProgress + Time.deltaTime / StrokeSeconds, 1f);
        PlaceBlade();
        float pull = rowForce * Mathf.InverseLerp(maxBoatSpeed, 0f, body.velocity.magnitude);
        Vector3 along = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        body.AddForceAtPosition(along * (pull * Time.deltaTime), waterPos.position);
    }

    private void PlaceBlade()
    {
        waterPos.localPosition = Vector3.forward * waterPosDistance;
        waterPos.localRotation = Quaternion.identity;
        if (height == null) height = new Crest.SampleHeightHelper();
        Vector3 at = waterPos.position;
        height.Init(at, 0f, false, this);
        if (height.Sample(out float water)) waterPos.position = new Vector3(at.x, water + waterPosHeight, at.z);
    }
}
