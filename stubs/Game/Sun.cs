// Stand-in for the game's sun (Assembly-CSharp): it holds the local time of day and says how far
// into the night it is.
using UnityEngine;

public class Sun : MonoBehaviour
{
    public static Sun sun;

    /// <summary>Hours, 0 to 24.</summary>
    public float localTime = 12f;

    private void Awake() => sun = this;

    private void OnDestroy()
    {
        if (sun == this) sun = null;
    }

    /// <summary>0 by day (7:00 to 17:00), 1 by night (19:00 to 5:00), linear through dawn and dusk.</summary>
    public float GetNightLerp()
    {
        float hour = Mathf.Repeat(localTime, 24f);
        if (hour < 12f) return Mathf.Clamp01((7f - hour) / 2f);
        return Mathf.Clamp01((hour - 17f) / 2f);
    }
}
