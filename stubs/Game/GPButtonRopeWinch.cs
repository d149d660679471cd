// Stand-in for the game's winches (Assembly-CSharp): the rope winch the player grabs to crank a
// line in or out, and the player of the winches' ratchet sounds. The stand-in world has no winch.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPButtonRopeWinch : GoPointerButton
{
    /// <summary>The pointer cranking the winch, or null.</summary>
    public GoPointer cranking;

    /// <summary>The pointer grabs the winch's handle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer pointer)
    {
        if (unclickable) return;
        cranking = pointer;
    }
}

/// <summary>Plays the ratchet of the winch being cranked.</summary>
public class WinchAudioPlayer : MonoBehaviour
{
    public static WinchAudioPlayer instance;

    private AudioSource[] audios;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
