// Stand-in for the game's winches (Assembly-CSharp): the rope winch the player grabs to crank a
// line in or out, the rope it sets the length of, and the player of the winches' ratchet sounds.
// While held, the turn keys crank it: Right hauls the rope in, Left pays it out, and the winch turns
// its crank column with the rope, gearRatio turns to the metre.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPButtonRopeWinch : GoPointerButton
{
    /// <summary>The pointer cranking the winch, or null.</summary>
    public GoPointer cranking;

    /// <summary>The rope the winch hauls in and pays out.</summary>
    public RopeController rope;

    /// <summary>The crank column, which turns about its forward axis as the winch is cranked.</summary>
    public Transform crank;

    /// <summary>Turns of the crank per metre of rope.</summary>
    public float gearRatio = 1f;

    /// <summary>How fast the held turn keys crank the rope, in metres per second.</summary>
    public float crankSpeed = 0.5f;

    /// <summary>The pointer grabs the winch's handle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer pointer)
    {
        if (unclickable) return;
        cranking = pointer;
    }

    public override void OnUnactivate(GoPointer pointer)
    {
        if (cranking == pointer) cranking = null;
    }

    /// <summary>Cranks <paramref name="metres"/> of rope out (in when negative), as far as the rope goes; the crank turns with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Crank(float metres)
    {
        float before = rope.currentLength;
        rope.currentLength = Mathf.Clamp(before + metres, rope.minLength, rope.maxLength);
        if (crank != null) crank.localRotation *= Quaternion.Euler(0f, 0f, -(rope.currentLength - before) * 360f * gearRatio);
    }

    private void Update()
    {
        if (cranking == null) return;
        float turn = (GameInput.GetKey(InputName.Left) ? 1f : 0f) - (GameInput.GetKey(InputName.Right) ? 1f : 0f);
        if (turn != 0f) Crank(turn * crankSpeed * Time.deltaTime);
    }
}

/// <summary>A rope of the rig (a sheet, a halyard) whose length its winch sets.</summary>
public class RopeController : MonoBehaviour
{
    /// <summary>The rope's length now, in metres.</summary>
    public float currentLength = 2f;
    public float minLength;
    public float maxLength = 6f;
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
