// Stand-in for the game's purse (Assembly-CSharp): PlayerGold.currency holds how much of each of the
// game's three currencies (the coins of its three regions) the player has. The game spends and earns
// by changing the entries in place; mods may put another array in its place.
public class PlayerGold
{
    /// <summary>The player's money, one entry per currency.</summary>
    public static int[] currency = new int[3];
}
