// Stand-in for the game's sun (Assembly-CSharp): it holds the local time of day, runs it on at
// Sun.timescale game minutes a second while a world is played (a new day past midnight), and says
// how far into the night it is.
using UnityEngine;

public class Sun : MonoBehaviour
{
    /// <summary>Game hours per second of game time at timescale 1: a game minute a second.</summary>
    private const float HoursPerSecond = 1f / 60f;

    public static Sun sun;

    /// <summary>How fast the day goes: 1 normally; a sleep speeds it up.</summary>
    public static float timescale = 1f;

    /// <summary>Hours, 0 to 24.</summary>
    public float localTime = 12f;

    private void Awake() => sun = this;

    private void OnDestroy()
    {
        if (sun == this) sun = null;
    }

    private void Update()
    {
        if (!GameState.playing) return;
        localTime += Time.deltaTime * timescale * HoursPerSecond;
        if (localTime < 24f) return;
        localTime -= 24f;
        GameState.day++;
    }

    /// <summary>0 by day (7:00 to 17:00), 1 by night (19:00 to 5:00), linear through dawn and dusk.</summary>
    public float GetNightLerp()
    {
        float hour = Mathf.Repeat(localTime, 24f);
        if (hour < 12f) return Mathf.Clamp01((7f - hour) / 2f);
        return Mathf.Clamp01((hour - 17f) / 2f);
    }
}
