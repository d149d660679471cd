// Stand-in for the Economic Events mod (a BepInEx plug-in): events at the world's ports that move a
// good's price there for some days. Each new day (UpdateEvents) ends the events past their last day
// and starts one at each port without an event, which the events log (EventsUI) then lists; while an
// event runs, its port's market asks its price factor for its good. The schedule is kept in the
// world's save (GameState.modData) and read again as a world loads.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using EconomicEvents.UI;
using HarmonyLib;
using UnityEngine;

namespace EconomicEvents
{
    [BepInPlugin("com.pridalio.economicevents", "Economic Events", "1.0.0")]
    public class EconomicEventsPlugin : BaseUnityPlugin
    {
        private int _day;

        private void Awake()
        {
            new Harmony("com.pridalio.economicevents").Patch(AccessTools.Method(typeof(IslandMarket), nameof(IslandMarket.GetPrice)),
                postfix: new HarmonyMethod(typeof(EconomicEventsPlugin), nameof(EventPrice)));
        }

        private void Update()
        {
            if (!GameState.playing)
                return;
            // A world was loaded: its schedule and log are read from its save.
            if (EventScheduler.Instance == null)
            {
                new GameObject("event scheduler").AddComponent<EventScheduler>().LoadEventsScheduler();
                new GameObject("events log").AddComponent<EventsUI>().LoadEventsUI();
                _day = GameState.day;
            }
            if (GameState.day != _day)
            {
                _day = GameState.day;
                EventScheduler.Instance.UpdateEvents();
            }
        }

        /// <summary>A running event at the market's port sets its good's price by its factor.</summary>
        private static void EventPrice(IslandMarket __instance, int goodIndex, ref int __result)
        {
            EventScheduler scheduler = EventScheduler.Instance;
            if (scheduler == null) return;
            int port = __instance.GetPortIndex();
            foreach (EventPort at in scheduler.PortsWithEvents)
                if (at.Index == port && at.DayEventStarts <= GameState.day && GameState.day <= at.DayEventEnds
                    && Event.EventsById.TryGetValue(at.AssignedEvent, out Event happening) && happening.GoodIndex == goodIndex)
                    __result = Mathf.Max(1, Mathf.RoundToInt(__result * happening.PriceFactor));
        }
    }

    /// <summary>An event that can happen at a port.</summary>
    public class Event
    {
        public static Dictionary<int, Event> EventsById { get; } = new Dictionary<int, Event>
        {
            [0] = new Event { Id = 0, Name = "Shortage", GoodIndex = 0, PriceFactor = 2f },
            [1] = new Event { Id = 1, Name = "Glut", GoodIndex = 0, PriceFactor = 0.5f },
        };

        public int Id;
        public string Name;
        /// <summary>The good whose price it moves, and by how much.</summary>
        public int GoodIndex;
        public float PriceFactor;
    }

    /// <summary>A port's event, if any (AssignedEvent -1 for none), and the days it runs.</summary>
    public class EventPort
    {
        public int Index { get; set; }
        public int AssignedEvent { get; set; } = -1;
        public int DayEventStarts { get; set; } = -1;
        public int DayEventEnds { get; set; } = -1;
    }

    public static class EventRegion
    {
        /// <summary>An event port for each of the world's ports.</summary>
        public static List<EventPort> AllPorts { get; private set; } = new List<EventPort>();

        internal static void Build()
            => AllPorts = (Port.ports ?? new Port[0]).Where(p => p != null).Select(p => new EventPort { Index = p.portIndex }).ToList();
    }

    public class EventScheduler : MonoBehaviour
    {
        private const string SaveKey = "EconomicEvents.schedule";
        /// <summary>How many days an event runs.</summary>
        private const int EventDays = 3;

        public static EventScheduler Instance { get; private set; }

        /// <summary>The ports with an event now.</summary>
        public List<EventPort> PortsWithEvents { get; set; } = new List<EventPort>();

        private void Awake() => Instance = this;

        /// <summary>A new day: ended events leave their ports, and each port without an event gets one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEvents()
        {
            int day = GameState.day;
            foreach (EventPort port in PortsWithEvents.Where(p => p.DayEventEnds < day).ToList())
            {
                port.AssignedEvent = port.DayEventStarts = port.DayEventEnds = -1;
                PortsWithEvents.Remove(port);
            }
            int[] events = Event.EventsById.Keys.OrderBy(id => id).ToArray();
            foreach (EventPort port in EventRegion.AllPorts.Where(p => p.AssignedEvent < 0))
            {
                port.AssignedEvent = events[(day + port.Index) % events.Length];
                port.DayEventStarts = day;
                port.DayEventEnds = day + EventDays - 1;
                PortsWithEvents.Add(port);
                if (EventsUI.Instance != null) EventsUI.Instance.LoggedEventPorts.Add(port);
            }
            SaveEventsScheduler();
        }

        /// <summary>Writes the schedule into the world's save, "port event start end" per port with an event.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveEventsScheduler()
        {
            GameState.modData[SaveKey] = string.Join(";", PortsWithEvents.Select(p => string.Join(" ",
                new[] { p.Index, p.AssignedEvent, p.DayEventStarts, p.DayEventEnds }.Select(v => v.ToString(CultureInfo.InvariantCulture)))));
        }

        /// <summary>Reads the loaded world's schedule from its save.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadEventsScheduler()
        {
            EventRegion.Build();
            PortsWithEvents = new List<EventPort>();
            if (!GameState.modData.TryGetValue(SaveKey, out string saved) || string.IsNullOrEmpty(saved)) return;
            foreach (string entry in saved.Split(';'))
            {
                int[] v = entry.Split(' ').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                EventPort port = EventRegion.AllPorts.FirstOrDefault(p => p.Index == v[0]);
                if (port == null) continue;
                port.AssignedEvent = v[1];
                port.DayEventStarts = v[2];
                port.DayEventEnds = v[3];
                PortsWithEvents.Add(port);
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace EconomicEvents.UI
{
    /// <summary>The events log: the port events the player has heard of.</summary>
    public class EventsUI : MonoBehaviour
    {
        public static EventsUI Instance { get; private set; }

        public List<EventPort> LoggedEventPorts { get; set; } = new List<EventPort>();

        private void Awake() => Instance = this;

        /// <summary>A world was loaded: the log lists the events running in it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadEventsUI()
        {
            LoggedEventPorts = new List<EventPort>(EventScheduler.Instance != null ? EventScheduler.Instance.PortsWithEvents : new List<EventPort>());
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
