// Stand-in for the game's state flags (Assembly-CSharp), the player's part: asleep, recovering
// after passing out, and a floating-origin shift about to happen. Nothing in the stand-in world
// sets them; they stay false unless something does.
public static partial class GameState
{
    /// <summary>The player sleeps.</summary>
    public static bool sleeping;

    /// <summary>The player comes round after passing out.</summary>
    public static bool recovering;

    /// <summary>The floating origin shifts the world at the next chance.</summary>
    public static bool waitingForShift;
}
