// Stand-in for the game's input layer (Assembly-CSharp): named actions bound to two keys each,
// read from UnityEngine.Input.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The first eight are the movement actions.</summary>
public enum InputName
{
    Up,
    Down,
    Left,
    Right,
    Jump,
    Sprint,
    Walk,
    Crouch,
    PickUp,
    Activate,
    Throw,
    Interact,
    RotateCamera,
    RotateFloatingOriginVertical,
    ScrollUp,
    ScrollDown,
    ReadLogbook,
    ExpandCamera,
    ShowHint,
    Custom1,
    Custom2,
    Custom3,
}

public static class GameInput
{
    private static readonly KeyCode[,] Keys =
    {
        { KeyCode.W, KeyCode.UpArrow },
        { KeyCode.S, KeyCode.DownArrow },
        { KeyCode.A, KeyCode.LeftArrow },
        { KeyCode.D, KeyCode.RightArrow },
        { KeyCode.Space, KeyCode.None },
        { KeyCode.LeftShift, KeyCode.None },
        { KeyCode.LeftAlt, KeyCode.None },
        { KeyCode.C, KeyCode.None },
        { KeyCode.Mouse0, KeyCode.None },
        { KeyCode.Mouse1, KeyCode.None },
        { KeyCode.Q, KeyCode.None },
        { KeyCode.E, KeyCode.None },
        { KeyCode.Mouse2, KeyCode.None },
        { KeyCode.None, KeyCode.None },
        { KeyCode.None, KeyCode.None },
        { KeyCode.None, KeyCode.None },
        { KeyCode.Tab, KeyCode.None },
        { KeyCode.F, KeyCode.None },
        { KeyCode.F1, KeyCode.None },
        { KeyCode.Alpha1, KeyCode.None },
        { KeyCode.Alpha2, KeyCode.None },
        { KeyCode.Alpha3, KeyCode.None },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static KeyCode GetKeyCode(InputName input, bool secondary, bool controller) =>
        controller ? KeyCode.None : Keys[(int)input, secondary ? 1 : 0];

    /// <summary>Either bound key went down this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(InputName input) => Bound(input, Input.GetKeyDown);

    /// <summary>Either bound key is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(InputName input) => Bound(input, Input.GetKey);

    /// <summary>Either bound key came up this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(InputName input) => Bound(input, Input.GetKeyUp);

    /// <summary>Forward 1, back -1, both or neither 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetPrimaryVertical() => Axis(InputName.Up, InputName.Down);

    /// <summary>Right 1, left -1, both or neither 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetPrimaryHorizontal() => Axis(InputName.Right, InputName.Left);

    private static bool Bound(InputName input, System.Func<KeyCode, bool> read)
    {
        for (int slot = 0; slot < 2; slot++)
        {
            KeyCode key = Keys[(int)input, slot];
            if (key != KeyCode.None && read(key)) return true;
        }
        return false;
    }

    private static float Axis(InputName positive, InputName negative) =>
        (Bound(positive, Input.GetKey) ? 1f : 0f) - (Bound(negative, Input.GetKey) ? 1f : 0f);
}
