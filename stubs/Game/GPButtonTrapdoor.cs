// Stand-in for the game's trapdoors (GPButtonTrapdoor, in Assembly-CSharp): a click opens a closed
// hatch and closes an open one. A hinged hatch (slideDistance 0) turns 85 degrees about its up axis
// at 125 degrees a second; a sliding one moves slideDistance along its up axis in the same time.
// While it moves (the private inMotion), clicks are ignored.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPButtonTrapdoor : GoPointerButton
{
    private const float TravelDegrees = 85f;
    private const float DegreesPerSecond = 125f;

    /// <summary>How far a sliding hatch slides open, in metres; 0 for a hinged one.</summary>
    public float slideDistance;

    private bool open;
    private bool inMotion;
    /// <summary>How far the hatch is open, 0 shut to 1 open.</summary>
    private float travel;
    private Vector3 shutPosition;
    private Quaternion shutRotation;

    private void Awake()
    {
        shutPosition = transform.localPosition;
        shutRotation = transform.localRotation;
    }

    /// <summary>Open, or opening.</summary>
    public bool IsOpen() => open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        if (unclickable || inMotion) return;
        open = !open;
        inMotion = true;
    }

    private void Update()
    {
        if (!inMotion) return;
        travel = Mathf.MoveTowards(travel, open ? 1f : 0f, Time.deltaTime * DegreesPerSecond / TravelDegrees);
        if (slideDistance == 0f)
            transform.localRotation = shutRotation * Quaternion.AngleAxis(-TravelDegrees * travel, Vector3.up);
        else
            transform.localPosition = shutPosition + transform.parent.InverseTransformVector(transform.up * slideDistance * travel);
        if (travel == (open ? 1f : 0f)) inMotion = false;
    }
}
