// Stand-in for the game's trade screen (EconomyUI, in Assembly-CSharp), the part that says whether
// it is open: opened at a market, it shows that market's prices a page at a time until closed. It is
// in the scene from the start, closed; the player opens it at the market (do "trade screen" OpenUI market).
using System.Runtime.CompilerServices;
using UnityEngine;

public class EconomyUI : MonoBehaviour
{
    /// <summary>The trade screen of the scene, set as it wakes.</summary>
    public static EconomyUI instance;

    /// <summary>The trade screen is open and takes the player's input.</summary>
    public bool uiActive;

    /// <summary>The market whose prices are shown, or null.</summary>
    public IslandMarket market;

    public int page;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenUI(IslandMarket islandMarket)
    {
        market = islandMarket;
        page = 0;
        uiActive = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseUI()
    {
        market = null;
        uiActive = false;
    }

    /// <summary>
    /// Draws the open page again, with the market's prices as they are now. The stand-in draws no
    /// page (the prices are read from the market), so there is nothing to redraw.
    /// </summary>
    public void RefreshPage()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeListPage(int direction)
    {
        page = Mathf.Max(0, page + direction);
    }
}
