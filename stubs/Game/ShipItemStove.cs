// Stand-in for the game's stove (Assembly-CSharp): how hot its fire is.
public class ShipItemStove : ShipItem
{
    /// <summary>The fire's heat, 0 when the stove is cold.</summary>
    public float heat;

    public float GetHeat() => heat;
}
