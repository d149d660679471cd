// Stand-in for the game's mission board (Assembly-CSharp): the list of missions a port's agent
// (PortDude) offers, or the player's own (PlayerMissions), and the details of the mission chosen,
// with its destination on a map. The details' button accepts an offered mission, or, at the office
// of its destination, delivers the mission's goods lying (or carried) there. Each port of the
// stand-in world has a mission office: the market's, and the far port's (made by PortDude.Populate).
using System.Runtime.CompilerServices;
using UnityEngine;

public class MissionListUI : MonoBehaviour
{
    /// <summary>The scene's board, set as it wakes.</summary>
    public static MissionListUI instance;

    /// <summary>The board is shown.</summary>
    private bool UIActive;

    /// <summary>The agent whose missions are shown, or null.</summary>
    private PortDude currentPortDude;

    private Mission[] shown = new Mission[0];
    public int page;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The player talks to a port's agent: the board shows the missions the agent offers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivatePortMissionUI(PortDude portDude)
    {
        currentPortDude = portDude;
        ResetPage();
        DisplayMissions(portDude.missions);
    }

    /// <summary>The board shows the player's own missions, the journal; at an office, to deliver them.</summary>
    public void ShowPlayerMissions()
    {
        DisplayMissions(PlayerMissions.missions);
    }

    /// <summary>The player picks a shown mission (by its place in the list): its details open.</summary>
    public void SelectMission(int index)
    {
        if (!UIActive || index < 0 || index >= shown.Length || shown[index] == null) return;
        MissionDetailsUI.instance.InsertMissionData(shown[index]);
    }

    /// <summary>The agent the board was opened at, or null.</summary>
    internal PortDude GetCurrentPortDude() => currentPortDude;

    /// <summary>Shows the missions again, as they are now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshList()
    {
        if (UIActive) DisplayMissions(currentPortDude != null && shown != PlayerMissions.missions ? currentPortDude.missions : shown);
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

/// <summary>The chosen mission's details, its destination's map, and the button that accepts or delivers it.</summary>
public class MissionDetailsUI : MonoBehaviour
{
    /// <summary>How far from the office the goods it takes may lie, in metres.</summary>
    private const float DeliveryRadius = 6f;

    /// <summary>The scene's details panel, set as it wakes.</summary>
    public static MissionDetailsUI instance;

    /// <summary>The panel, shown while a mission's details are open.</summary>
    private GameObject UI;

    /// <summary>The button takes a click.</summary>
    private bool clickable = true;

    /// <summary>The map of the destination is shown over the details.</summary>
    private bool mapZoomedIn;

    private Mission currentMission;

    private void Awake()
    {
        instance = this;
        UI = new GameObject("mission details panel");
        UI.transform.SetParent(transform, false);
        UI.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClickMap()
    {
        mapZoomedIn = !mapZoomedIn;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertMissionData(Mission data)
    {
        currentMission = data;
        mapZoomedIn = false;
        clickable = true;
        UI.SetActive(true);
    }

    /// <summary>
    /// The details' button: an offered mission is accepted; a mission of the journal, at the office
    /// of its destination, has its goods there delivered. The panel closes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClickButton()
    {
        if (!UI.activeSelf || !clickable || mapZoomedIn || currentMission == null) return;
        PortDude office = MissionListUI.instance != null ? MissionListUI.instance.GetCurrentPortDude() : null;
        if (office == null) return;
        if (currentMission.missionIndex < 0)
        {
            // Only a mission the office's board offers is taken on.
            if (System.Array.IndexOf(office.missions, currentMission) < 0) return;
            PlayerMissions.AcceptMission(currentMission);
        }
        else
        {
            if (office.GetPort() != currentMission.destinationPort) return;
            foreach (Good good in FindObjectsOfType<Good>())
                if (good.GetAssignedMission() == currentMission
                    && Vector3.Distance(good.transform.position, office.transform.position) <= DeliveryRadius)
                    good.Deliver();
        }
        UI.SetActive(false);
    }
}

/// <summary>A delivery the player can take on: goods to carry from one port to another for a reward.</summary>
public class Mission
{
    /// <summary>The mission's slot in the journal (PlayerMissions.missions), or -1 while it is only offered.</summary>
    public int missionIndex = -1;
    public Port originPort;
    public Port destinationPort;
    /// <summary>The goods' item, by PrefabsDirectory slot.</summary>
    public int goodPrefabIndex;
    public int goodCount;
    /// <summary>What the whole delivery pays, in the destination region's currency.</summary>
    public int totalPrice;
    public float insuranceLevel;
    /// <summary>From the origin to the destination, in metres.</summary>
    public float distance;
    public int deliveredGoods;
    /// <summary>The day by which the goods are due.</summary>
    public int dueDay;

    /// <summary>What the mission pays once all its goods are delivered.</summary>
    public int GetReward() => totalPrice;

    /// <summary>"crate x1 from market to far port for 50, delivered 0".</summary>
    public override string ToString()
    {
        string good = PrefabsDirectory.instance != null && goodPrefabIndex >= 0 && goodPrefabIndex < PrefabsDirectory.instance.directory.Length
            ? PrefabsDirectory.instance.directory[goodPrefabIndex].name : "item " + goodPrefabIndex;
        return good + " x" + goodCount + " from " + (originPort != null ? originPort.name : "?")
            + " to " + (destinationPort != null ? destinationPort.name : "?") + " for " + totalPrice + ", delivered " + deliveredGoods;
    }
}

/// <summary>A port's mission agent (the mission office) and the missions they offer.</summary>
public class PortDude : GoPointerButton
{
    /// <summary>The far port: the second port of the world, across the water from the market.</summary>
    private static readonly Vector3 FarPort = new Vector3(-60f, 0f, 40f);
    /// <summary>Where an office stands at its port.</summary>
    private static readonly Vector3 AtPort = new Vector3(4f, 0f, -2f);
    private const int MissionReward = 50;
    private const int DaysToDeliver = 5;

    public Mission[] missions = new Mission[0];

    private Port port;

    public Port GetPort() => port;

    /// <summary>The player talks to the agent: the board opens with their missions.</summary>
    public override void OnActivate()
    {
        MissionListUI.instance.ActivatePortMissionUI(this);
    }

    /// <summary>
    /// A world is loaded: (once) the far port with its ground, an office at each port offering a
    /// crate to carry to the other, and the mission board and details. Run after the market's
    /// port exists.
    /// </summary>
    public static void Populate()
    {
        if (FindObjectOfType<PortDude>() != null) return;
        new GameObject("mission board").AddComponent<MissionListUI>();
        new GameObject("mission details").AddComponent<MissionDetailsUI>();
        var far = new GameObject("far port");
        far.transform.position = FarPort;
        Port farPort = far.AddComponent<Port>();
        farPort.portIndex = Port.ports.Length;
        var ports = new Port[Port.ports.Length + 1];
        Port.ports.CopyTo(ports, 0);
        ports[farPort.portIndex] = farPort;
        Port.ports = ports;
        var ground = new GameObject("port ground", typeof(BoxCollider));
        ground.transform.SetParent(far.transform, false);
        BoxCollider floor = ground.GetComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(20f, 1f, 20f);
        Port market = Port.ports[0];
        Office(market, farPort);
        Office(farPort, market);
    }

    private static void Office(Port at, Port to)
    {
        var office = new GameObject("mission office");
        office.transform.SetParent(at.transform, false);
        office.transform.localPosition = AtPort;
        PortDude dude = office.AddComponent<PortDude>();
        dude.port = at;
        dude.missions = new[]
        {
            new Mission
            {
                originPort = at, destinationPort = to, goodPrefabIndex = 0, goodCount = 1, totalPrice = MissionReward,
                distance = Vector3.Distance(at.transform.position, to.transform.position), dueDay = GameState.day + DaysToDeliver,
            },
        };
    }
}
