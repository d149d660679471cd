// Stand-in for the game's lights (ShipItemLight, in Assembly-CSharp): the use button lights or puts
// out a lamp; the game keeps a lit lamp's flame in its amount (1 is lit, 0 out).
using System.Runtime.CompilerServices;

public class ShipItemLight : ShipItem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        amount = amount >= 1f ? 0f : 1f;
    }
}
