// Stand-in for the game's papers (Assembly-CSharp): a scroll opens when picked up, closes when let
// go of, and turns its pages; a foldable chart folds and unfolds. The stand-in world has neither.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItemScroll : ShipItem
{
    public bool open;
    public int page;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickup()
    {
        open = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDrop()
    {
        open = false;
    }

    /// <summary>Turns <paramref name="direction"/> pages on (negative: back), never before the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlipPage(int direction)
    {
        page = Mathf.Max(0, page + direction);
    }
}

/// <summary>A chart the use button folds and unfolds.</summary>
public class ShipItemFoldable : ShipItem
{
    public bool folded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        folded = !folded;
    }
}
