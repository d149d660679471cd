// Stand-in for the game's state flags (Assembly-CSharp), the world's part: the day, the boat the
// player is on, the strings mods keep in the save, the first moments after a load, and the rain.
// The title's and menus' flags are in StartMenu.cs; SaveLoadManager sets these as a world loads.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameState
{
    /// <summary>The world's day count; a new world starts on day 1.</summary>
    public static int day;

    /// <summary>The boat the player is aboard, or null ashore. A load puts the player on the boat's deck.</summary>
    public static Transform currentBoat;

    /// <summary>Strings mods store in the world's save, by key; a load replaces them with the save's.</summary>
    public static Dictionary<string, string> modData = new Dictionary<string, string>();

    /// <summary>From the start of a load until a couple of seconds into play.</summary>
    public static bool justStarted;

    /// <summary>How hard it rains: 0 dry, higher in heavier rain; the weather sets it.</summary>
    public static float rainIntensity;
}
