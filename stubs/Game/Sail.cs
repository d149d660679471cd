// Stand-in for the game's sails (Sail, in Assembly-CSharp): a sail on a boat's mast and the wear of
// its six panels. Mend repairs the whole sail, as the player's sailmaking kit does.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sail : MonoBehaviour
{
    /// <summary>How worn each of the sail's six panels is: 0 whole, 1 torn away.</summary>
    public float[] damage = new float[6];

    /// <summary>The player mends the sail: every panel is whole again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Mend()
    {
        for (int i = 0; i < damage.Length; i++) damage[i] = 0f;
    }
}
