// Stand-in for the game's steering wheel (GPButtonSteeringWheel, in Assembly-CSharp): the player
// grabs it to steer. While held, the turn keys (Left, Right) turn it, and the rudder it turns follows
// it; the wheel's lock holds it where it is.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPButtonSteeringWheel : GoPointerButton
{
    /// <summary>The pointer holding the wheel, or null.</summary>
    public GoPointer steering;

    /// <summary>The rudder the wheel turns, about its upright axis.</summary>
    public Transform rudder;

    /// <summary>How far the rudder turns either way at the wheel's end, in degrees.</summary>
    public float maxRudderAngle = 35f;

    /// <summary>How fast the held turn keys turn the wheel, in its range per second.</summary>
    public float turnSpeed = 0.5f;

    /// <summary>Where the wheel is turned: -1 hard to port, 1 hard to starboard.</summary>
    public float currentInput;

    /// <summary>The wheel is locked where it is.</summary>
    public bool locked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer pointer)
    {
        if (unclickable) return;
        steering = pointer;
    }

    public override void OnUnactivate(GoPointer pointer)
    {
        if (steering == pointer) steering = null;
    }

    /// <summary>The steering input: turns the wheel by <paramref name="delta"/> of its range, unless it is locked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyInput(float delta)
    {
        if (locked) return;
        currentInput = Mathf.Clamp(currentInput + delta, -1f, 1f);
    }

    /// <summary>The lock key at the wheel: locks it where it is, or frees it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleLock()
    {
        locked = !locked;
    }

    private void Update()
    {
        if (steering != null)
        {
            float turn = (GameInput.GetKey(InputName.Right) ? 1f : 0f) - (GameInput.GetKey(InputName.Left) ? 1f : 0f);
            if (turn != 0f) ApplyInput(turn * turnSpeed * Time.deltaTime);
        }
        if (rudder != null) rudder.localRotation = Quaternion.Euler(0f, currentInput * maxRudderAngle, 0f);
    }
}
