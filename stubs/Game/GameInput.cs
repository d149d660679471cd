// Stand-in for the game's input layer (Assembly-CSharp): named actions bound to two keys each.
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
}
