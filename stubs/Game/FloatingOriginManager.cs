// Stand-in for the game's floating origin (Assembly-CSharp). The game moves the whole world back
// toward the origin when the player travels far, and keeps the total offset of those shifts, so
// that a "shifting" (scene) position plus the offset is the position in the real, unshifted world.
// The stand-in world never shifts: its offset stays zero unless something sets it.
using UnityEngine;

public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    /// <summary>The sum of the origin shifts so far: real position = scene position + this.</summary>
    public Vector3 outCurrentOffset;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The real-world position of a scene position.</summary>
    public Vector3 ShiftingPosToRealPos(Vector3 shiftingPos) => shiftingPos + outCurrentOffset;

    /// <summary>The scene position of a real-world position.</summary>
    public Vector3 RealPosToShiftingPos(Vector3 realPos) => realPos - outCurrentOffset;

    /// <summary>The stand-in globe: 0° east and 0° north at the real origin, one degree every 9 km.</summary>
    private const float MetresPerDegree = 9000f;

    /// <summary>Where the object is on the globe: degrees east in x, degrees north in z.</summary>
    public Vector3 GetGlobeCoords(Transform t)
    {
        Vector3 real = ShiftingPosToRealPos(t.position);
        return new Vector3(real.x / MetresPerDegree, 0f, real.z / MetresPerDegree);
    }
}
