// Stand-in for the game's trade goods (Assembly-CSharp): Good, the component of an item that is
// cargo to buy and sell at the ports. The crate of this small world is one: a crate of the
// markets' first good. A mission's goods are assigned to it, and delivered at its destination.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Good : MonoBehaviour
{
    /// <summary>Which good the item is: its index in the markets' stock.</summary>
    public int goodIndex;

    /// <summary>The mission the good is carried for, or null.</summary>
    private Mission assignedMission;

    public Mission GetAssignedMission() => assignedMission;

    public void RegisterAsMissionGood(Mission mission)
    {
        assignedMission = mission;
    }

    /// <summary>
    /// The good is handed over at its mission's destination: it counts as delivered and leaves the
    /// world; the mission's last good completes it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deliver()
    {
        Mission mission = assignedMission;
        if (mission == null) return;
        assignedMission = null;
        mission.deliveredGoods++;
        GetComponent<ShipItem>().DestroyItem();
        if (mission.deliveredGoods >= mission.goodCount) PlayerMissions.CompleteMission(mission);
    }
}
