// Stand-in for the game's mission board (Assembly-CSharp): the list of missions a port's agent
// (PortDude) offers, shown a page at a time, and the details of the mission chosen, with its
// destination on a map. The stand-in world has no mission board.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MissionListUI : MonoBehaviour
{
    /// <summary>The board is shown.</summary>
    private bool UIActive;

    /// <summary>The agent whose missions are shown, or null.</summary>
    private PortDude currentPortDude;

    private Mission[] shown = new Mission[0];
    public int page;

    /// <summary>Shows the missions again, as they are now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshList()
    {
        if (UIActive) DisplayMissions(currentPortDude != null ? currentPortDude.missions : shown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayMissions(Mission[] missions)
    {
        shown = missions ?? new Mission[0];
        UIActive = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideUI()
    {
        UIActive = false;
    }

    /// <summary>The player walked away from the agent: the board closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisablePortMissionUI()
    {
        currentPortDude = null;
        UIActive = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangePage(int direction)
    {
        page = Mathf.Max(0, page + direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPage()
    {
        page = 0;
    }
}

/// <summary>The chosen mission's details, and its destination's map.</summary>
public class MissionDetailsUI : MonoBehaviour
{
    public Mission mission;
    public bool showingMap;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClickMap()
    {
        showingMap = !showingMap;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertMissionData(Mission data)
    {
        mission = data;
        showingMap = false;
    }
}

/// <summary>A delivery the player can take on.</summary>
public class Mission
{
}

/// <summary>A port's mission agent and the missions they offer.</summary>
public class PortDude : MonoBehaviour
{
    public Mission[] missions = new Mission[0];
}
