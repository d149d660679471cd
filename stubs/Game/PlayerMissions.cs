// Stand-in for the game's mission journal (PlayerMissions, in Assembly-CSharp): the missions the
// player took on, a slot each. Accepting an offered mission puts it in the first free slot, takes it
// off its port's board and lays its goods at the origin's office; a completed mission pays its reward
// into the purse (PlayerGold) in its destination region's currency and leaves the journal, as an
// abandoned one does.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class PlayerMissions
{
    /// <summary>The journal's slots; null where free.</summary>
    public static Mission[] missions = new Mission[5];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AcceptMission(Mission mission)
    {
        int slot = System.Array.IndexOf(missions, null);
        if (slot < 0 || mission.missionIndex >= 0) return;
        mission.missionIndex = slot;
        missions[slot] = mission;
        foreach (PortDude office in Object.FindObjectsOfType<PortDude>())
        {
            if (office.GetPort() != mission.originPort) continue;
            office.missions = System.Array.FindAll(office.missions, offer => offer != mission);
            for (int i = 0; i < mission.goodCount; i++) LayGood(mission, office.transform, i);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AbandonMission(int index)
    {
        if (index < 0 || index >= missions.Length || missions[index] == null) return;
        Mission mission = missions[index];
        missions[index] = null;
        mission.missionIndex = -1;
        foreach (Good good in Object.FindObjectsOfType<Good>())
            if (good.GetAssignedMission() == mission) good.RegisterAsMissionGood(null);
    }

    /// <summary>All the mission's goods are delivered: it pays and leaves the journal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CompleteMission(Mission mission)
    {
        PlayerGold.currency[mission.destinationPort.region] += mission.GetReward();
        if (mission.missionIndex >= 0 && mission.missionIndex < missions.Length && missions[mission.missionIndex] == mission)
            missions[mission.missionIndex] = null;
        mission.missionIndex = -1;
        Debug.Log("[PlayerMissions] completed " + mission);
    }

    /// <summary>One of the mission's goods, the player's to carry, lying at the office.</summary>
    private static void LayGood(Mission mission, Transform office, int number)
    {
        GameObject prefab = PrefabsDirectory.instance.directory[mission.goodPrefabIndex];
        GameObject item = Object.Instantiate(prefab, office);
        item.name = prefab.name;
        item.transform.localPosition = new Vector3(0.8f * number, 0.5f, 1f);
        SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
        saveable.prefabIndex = mission.goodPrefabIndex;
        int highest = 0;
        foreach (SaveablePrefab other in Object.FindObjectsOfType<SaveablePrefab>())
            highest = Mathf.Max(highest, other.instanceId);
        saveable.instanceId = highest + 1;
        item.GetComponent<ShipItem>().sold = true;
        item.GetComponent<Good>().RegisterAsMissionGood(mission);
        item.SetActive(true);
    }
}
