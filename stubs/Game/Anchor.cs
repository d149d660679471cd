// Stand-in for the game's anchor (Anchor, in Assembly-CSharp): the boat's anchor on its rope. Raised,
// it hangs at the hawse, where a player can take it in hand. Carried, its rope runs out behind it.
// Let go of (dropped, or thrown), it sinks, paying the rope out, until it lies on the seabed, where it
// is set: it stays put and the rope holds the boat within its length. Raise hauls the rope in, and
// the anchor comes back up to the hawse.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Anchor : PickupableItem
{
    /// <summary>How deep the seabed lies under the sea's surface (world height 0), in metres.</summary>
    public float seabedDepth = 8f;

    /// <summary>All the rope there is, in metres.</summary>
    public float maxRopeLength = 40f;

    /// <summary>The water's drag on the sinking anchor.</summary>
    public float waterDrag = 1.5f;

    /// <summary>Where the rope leaves the boat; the raised anchor hangs here.</summary>
    public Transform hawse;

    /// <summary>The rope paid out from the hawse to the anchor, in metres; 0 when raised.</summary>
    public float ropeLength;

    /// <summary>The anchor lies on the seabed and holds the boat.</summary>
    public bool set;

    private Rigidbody body;
    /// <summary>Where the set anchor lies, in the world: the boat moves, the anchor does not.</summary>
    private Vector3 bottom;

    private void Awake() => body = GetComponent<Rigidbody>();

    private void FixedUpdate()
    {
        Vector3 fromHawse = transform.position - hawse.position;
        if (held != null)
        {
            // In hand the rope runs out behind it.
            body.isKinematic = true;
            set = false;
            ropeLength = Mathf.Min(fromHawse.magnitude, maxRopeLength);
            return;
        }
        if (ropeLength <= 0f)
        {
            body.isKinematic = true;
            body.velocity = Vector3.zero;
            transform.position = hawse.position;
            transform.rotation = hawse.rotation;
            return;
        }
        if (set)
        {
            body.isKinematic = true;
            transform.position = bottom;
            Hold(-fromHawse);
            return;
        }
        // Sinking: the rope runs out after it, as far as there is rope.
        body.isKinematic = false;
        body.drag = transform.position.y < 0f ? waterDrag : 0f;
        float distance = fromHawse.magnitude;
        if (distance > maxRopeLength)
        {
            transform.position = hawse.position + fromHawse / distance * maxRopeLength;
            body.velocity -= fromHawse / distance * Mathf.Max(0f, Vector3.Dot(body.velocity, fromHawse / distance));
        }
        ropeLength = Mathf.Min(Mathf.Max(ropeLength, distance), maxRopeLength);
        if (transform.position.y <= -seabedDepth)
        {
            set = true;
            bottom = new Vector3(transform.position.x, -seabedDepth, transform.position.z);
            transform.position = bottom;
            body.velocity = Vector3.zero;
            body.isKinematic = true;
        }
    }

    /// <summary>The rope, taut, stops the boat from going farther from the anchor.</summary>
    private void Hold(Vector3 toHawse)
    {
        Rigidbody boat = hawse.GetComponentInParent<Rigidbody>();
        if (boat == null || toHawse.magnitude <= ropeLength) return;
        Vector3 away = toHawse.normalized;
        float speed = Vector3.Dot(boat.velocity, away);
        if (speed > 0f) boat.velocity -= away * speed;
    }

    /// <summary>The crew hauls the rope in: a set anchor breaks out, and the anchor comes up to the hawse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Raise()
    {
        if (held != null || ropeLength <= 0f) return;
        set = false;
        ropeLength = 0f;
    }
}
