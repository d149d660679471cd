// Stand-in for the game's bed (Assembly-CSharp): the player lies down in it and sleeps. Asleep,
// the player has no control, GameState.inBed is the bed, GameState.sleeping is set and the day
// goes SleepTimescale times faster; the player wakes when rested (PlayerNeeds.sleep at 100) or
// woken, and the day goes at its pace again.
using UnityEngine;

public class Bed : MonoBehaviour
{
    private const float SleepTimescale = 10f;

    /// <summary>The day's pace before the sleep.</summary>
    private float _awakeTimescale = 1f;

    /// <summary>The player lies down here and falls asleep, if not in a bed already.</summary>
    public void Sleep()
    {
        if (!GameState.playing || GameState.inBed != null) return;
        GameState.inBed = gameObject;
        GameState.sleeping = true;
        Refs.SetPlayerControl(false);
        _awakeTimescale = Sun.timescale;
        Sun.timescale = _awakeTimescale * SleepTimescale;
    }

    /// <summary>The player sleeping here wakes and gets up.</summary>
    public void WakeUp()
    {
        if (GameState.inBed != gameObject) return;
        GameState.inBed = null;
        GameState.sleeping = false;
        Sun.timescale = _awakeTimescale;
        Refs.SetPlayerControl(true);
    }

    private void Update()
    {
        if (GameState.inBed == gameObject && PlayerNeeds.sleep >= 100f) WakeUp();
    }

    private void OnDestroy()
    {
        // A world left while asleep leaves no one in bed.
        if (GameState.inBed != gameObject) return;
        GameState.inBed = null;
        GameState.sleeping = false;
        Sun.timescale = _awakeTimescale;
    }
}
