// Stand-in for the game's sails (Sail, in Assembly-CSharp): a sail on a boat's mast and the wear of
// its six panels. Mend repairs the whole sail, as the player's sailmaking kit does. A sail is
// installed while it is rigged on a boat (a saveable scene object above it).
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

    /// <summary>Whether the sail is rigged on a boat, not lying loose.</summary>
    public bool IsInstalled() => GetComponentInParent<SaveableObject>() != null;
}
