// Stand-in for the game's trade screen (EconomyUI, in Assembly-CSharp), the part that says whether
// it is open: opened at a market, it shows that market's prices a page at a time until closed. The
// stand-in world has no market stall to open it from, so it stays closed.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeListPage(int direction)
    {
        page = Mathf.Max(0, page + direction);
    }
}
