// Stand-in for the game's broom (Assembly-CSharp): the broom item, its brush (Cleaner) with the
// sweeping sound, the painter that wipes dirt off an object where the brush touches it, and the
// dirty objects. The stand-in world has no broom.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemBroom : ShipItem
{
}

/// <summary>The broom's brush and its sweeping sound.</summary>
public class Cleaner : MonoBehaviour
{
    private AudioSource audio;
}

/// <summary>An object that gathers dirt; 0 is clean, 1 is fully dirty.</summary>
public class CleanableObject : MonoBehaviour
{
    public float dirt;
}

/// <summary>Paints the brush onto an object's dirt, which wipes it there.</summary>
public class MasterPainter : MonoBehaviour
{
    /// <summary>How much of an object's dirt one stroke of a full brush wipes.</summary>
    private const float WipePerStroke = 0.05f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PaintObject(CleanableObject obj, Vector2 uv, Texture brush)
    {
        if (obj == null) return;
        obj.dirt = Mathf.Max(0f, obj.dirt - WipePerStroke);
    }
}
