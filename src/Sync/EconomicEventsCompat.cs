/*
 * Mirrors the host's Economic Events port schedule onto clients by reflecting into the other
 * plugin's scheduler and UI types. Harmony hooks mark the state dirty after each schedule update
 * or load. Tick then diffs the host's scheduled ports against the last sent snapshot and sends a
 * full or delta message with a revision number. Clients assemble these messages into Received and
 * ask for a world resync when a delta does not follow their revision. On a later Tick, clients
 * overwrite the local ports and lists, keeping their own values in Original. Once host state is
 * applied, the client's own updates and saves are skipped, and a load, Reset or new scheduler
 * instance puts the originals back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync;

internal static class EconomicEventsCompat {
  internal const string Guid = "com.pridalio.economicevents";
  private static PropertyInfo _scheduler, _portsWithEvents, _allPorts, _eventsById;
  private static PropertyInfo _port, _event, _start, _end, _eventsUi, _loggedEvents;
  /// <summary>
  /// Last snapshot the host sent, keyed by port index; it is replaced wholesale after each send, so
  /// the next diff compares against it.
  /// </summary>
  private static Dictionary<int, EconomicEventEntry> _host = new();
  /// <summary>
  /// Client's rebuild of the host schedule; entries with Event below zero are removals and are
  /// never stored.
  /// </summary>
  private static readonly Dictionary<int, EconomicEventEntry> Received = new();
  /// <summary>
  /// Client's own per-port values, recorded before the first apply to a scheduler instance and
  /// written back by RestoreOriginal.
  /// </summary>
  private static readonly Dictionary<int, EconomicEventEntry> Original = new();
  private static object _originalScheduler, _originalUi;
  private static IList _originalList, _originalLog;
  /// <summary>
  /// Zero means nothing yet: the host has sent nothing, the client has received nothing, or no host
  /// state is applied to the game objects.
  /// </summary>
  private static uint _hostRevision, _receivedRevision, _appliedRevision;
  /// <summary>
  /// _requested limits the client to one resync request until a full message arrives.
  /// </summary>
  private static bool _dirty = true, _requested;
  internal static bool Ready { get; private set; }

  private static CoopNet Net => CoopBehaviour.Instance?.Net;

  internal static void Install(Harmony harmony) {
    // Without the plugin, Ready stays false and every hook and entry point does nothing.
    if (!Chainloader.PluginInfos.TryGetValue(Guid, out var plugin) || plugin.Instance == null) return;
    var asm = plugin.Instance.GetType().Assembly;
    var scheduler = asm.GetType("EconomicEvents.EventScheduler", true);
    var port = asm.GetType("EconomicEvents.EventPort", true);
    var region = asm.GetType("EconomicEvents.EventRegion", true);
    var cardEvent = asm.GetType("EconomicEvents.Event", true);
    var ui = asm.GetType("EconomicEvents.UI.EventsUI") ?? asm.GetType("EconomicEvents.EventsUI", true);
    _scheduler = AccessTools.Property(scheduler, "Instance");
    _portsWithEvents = AccessTools.Property(scheduler, "PortsWithEvents");
    _allPorts = AccessTools.Property(region, "AllPorts");
    _eventsById = AccessTools.Property(cardEvent, "EventsById");
    _port = AccessTools.Property(port, "Index");
    _event = AccessTools.Property(port, "AssignedEvent");
    _start = AccessTools.Property(port, "DayEventStarts");
    _end = AccessTools.Property(port, "DayEventEnds");
    _eventsUi = AccessTools.Property(ui, "Instance");
    _loggedEvents = AccessTools.Property(ui, "LoggedEventPorts");
    var update = AccessTools.DeclaredMethod(scheduler, "UpdateEvents", Type.EmptyTypes);
    var save = AccessTools.DeclaredMethod(scheduler, "SaveEventsScheduler", Type.EmptyTypes);
    var load = AccessTools.DeclaredMethod(scheduler, "LoadEventsScheduler", Type.EmptyTypes);
    var uiLoad = AccessTools.DeclaredMethod(ui, "LoadEventsUI", Type.EmptyTypes);
    // Both list properties must be writable because ApplyReceived replaces the lists instead of
    // editing them; any missing member throws before patching, so Ready is never set when half
    // bound.
    if (_scheduler == null || _portsWithEvents?.GetSetMethod(true) == null
        || _allPorts == null || _eventsById == null || _port == null || _event == null
        || _start == null || _end == null || _eventsUi == null
        || _loggedEvents?.GetSetMethod(true) == null
        || update == null || save == null || load == null || uiLoad == null)
      throw new MissingMemberException("Economic Events scheduler bindings");
    // Load also gets AfterUpdate as a postfix, so a freshly loaded schedule is captured and sent
    // like an update.
    harmony.Patch(update, Hook(nameof(BeforeUpdate)), Hook(nameof(AfterUpdate)));
    harmony.Patch(save, Hook(nameof(BeforeSave)));
    harmony.Patch(load, Hook(nameof(BeforeLoad)), Hook(nameof(AfterUpdate)));
    harmony.Patch(uiLoad, Hook(nameof(BeforeLoad)));
    Ready = true;
    Plugin.Logger.LogInfo("[Economic Events] host scheduler sync enabled");
  }

  private static HarmonyMethod Hook(string name) => new(typeof(EconomicEventsCompat), name);
  /// <summary>
  /// Returning false skips the original only on a client that has applied host state, so it neither
  /// rolls its own events nor saves the host's schedule.
  /// </summary>
  private static bool BeforeUpdate() => !Ready || Net?.Role != Role.Client || _appliedRevision == 0;
  private static bool BeforeSave() => !Ready || Net?.Role != Role.Client || _appliedRevision == 0;
  /// <summary>
  /// The original still runs, but a client first puts its own values back; this clears
  /// _appliedRevision, which re-enables update and save and makes the next Tick reapply Received.
  /// </summary>
  private static void BeforeLoad() {
    if (Ready && Net?.Role == Role.Client)
      PatchGuard.Run(RestoreOriginal, Report);
  }
  private static void AfterUpdate() { _dirty = true; }
  private static void Report(Exception error) => Plugin.Logger.LogWarning("[EconomicEvents] " + error.Message);

  /// <summary>
  /// Nothing runs while disconnected or during loading, so captures and applies only touch a
  /// settled game.
  /// </summary>
  internal static void Tick() {
    if (!Ready || Net?.State != LinkState.Connected || !GameState.playing || GameState.currentlyLoading)
      return;
    PatchGuard.Run(() => {
      if (Net.Role == Role.Host && _dirty) CaptureAndSend();
      if (Net.Role == Role.Client && _appliedRevision != _receivedRevision) ApplyReceived();
    }, Report);
  }

  /// <summary>
  /// Apply never writes Index, because Index is the key that pairs an entry with its port.
  /// </summary>
  private static EconomicEventEntry Read(object port) => new() {
    Port = (int)_port.GetValue(port), Event = (int)_event.GetValue(port),
    StartDay = (int)_start.GetValue(port), EndDay = (int)_end.GetValue(port)
  };
  private static void Apply(object port, EconomicEventEntry entry) {
    _event.SetValue(port, entry.Event);
    _start.SetValue(port, entry.StartDay);
    _end.SetValue(port, entry.EndDay);
  }

  private static void CaptureAndSend() {
    var scheduler = _scheduler.GetValue(null);
    if (scheduler == null || _portsWithEvents.GetValue(scheduler) is not IList list) return;
    var current = new Dictionary<int, EconomicEventEntry>();
    foreach (var item in list) {
      var entry = Read(item);
      // A negative Event means the port has no event; if two list items share a port index, the
      // later one wins.
      if (entry.Event >= 0) current[entry.Port] = entry;
    }
    var changes = new List<EconomicEventEntry>();
    foreach (var entry in current.Values)
      if (!_host.TryGetValue(entry.Port, out var old) || !entry.Equals(old)) changes.Add(entry);
    // Ports that dropped out since the last snapshot are sent as Removed sentinels so clients
    // delete them.
    foreach (var port in _host.Keys)
      if (!current.ContainsKey(port)) changes.Add(Removed(port));
    _dirty = false;
    // The first capture always sends, even when empty, so clients get a baseline; later captures
    // with no change send nothing.
    if (_hostRevision != 0 && changes.Count == 0) return;
    // Example: the first send is revision 1 with base 0 and Full set; the next is revision 2 with
    // base 1, as a delta.
    var baseRevision = _hostRevision++;
    _host = current;
    Net.SendMod(new EconomicEventsStateMsg {
      Revision = _hostRevision, BaseRevision = baseRevision, Full = baseRevision == 0,
      Entries = changes.OrderBy(entry => entry.Port).ToArray()
    }, ModFeatures.EconomicEvents, LiteNetLib.DeliveryMethod.ReliableOrdered);
  }

  /// <summary>
  /// Gives one peer the whole host snapshot as a Full message. Pending changes are captured first
  /// so the snapshot is current, and nothing is sent before the first capture.
  /// </summary>
  internal static void ResyncTo(LiteNetLib.NetPeer peer) {
    if (!Ready || Net?.Role != Role.Host || (Net.FeaturesOf(peer) & ModFeatures.EconomicEvents) == 0)
      return;
    PatchGuard.Run(() => {
      if (_dirty) CaptureAndSend();
      if (_hostRevision == 0) return;
      peer.Send(new EconomicEventsStateMsg {
        Revision = _hostRevision, Full = true,
        Entries = _host.Values.OrderBy(entry => entry.Port).ToArray()
      }, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }, Report);
  }

  internal static void OnRemote(EconomicEventsStateMsg message, LiteNetLib.NetPeer peer) {
    // Only messages from the host are taken, and anything older than the current revision is
    // dropped.
    if (!Ready || Net?.IsHostPeer(peer) != true || message.Revision < _receivedRevision
        || (Net.HostModFeatures & ModFeatures.EconomicEvents) == 0) return;
    if (message.Full) {
      Received.Clear();
      _requested = false;
    } else {
      // A repeated delta is ignored, while a full message with the same revision is still accepted
      // and replaces the state.
      if (message.Revision == _receivedRevision) return;
      // A delta applies only on top of the exact revision it was built from, e.g. base 4 on
      // received 4; on a gap the client requests a world resync once and waits for a full message,
      // which clears _requested.
      if (_receivedRevision == 0 || message.BaseRevision != _receivedRevision) {
        if (!_requested) {
          _requested = true;
          Net.Broadcast(new ResyncRequestMsg { Domain = ResyncDomain.World },
            LiteNetLib.DeliveryMethod.ReliableOrdered);
        }
        return;
      }
    }
    // Only Received changes here; the game objects are updated later by ApplyReceived from Tick.
    foreach (var entry in message.Entries)
      if (entry.Event < 0) Received.Remove(entry.Port);
      else Received[entry.Port] = entry;
    _receivedRevision = message.Revision;
  }

  private static void ApplyReceived() {
    var scheduler = _scheduler.GetValue(null);
    if (scheduler == null || _portsWithEvents.GetValue(scheduler) is not IList list
        || _eventsById.GetValue(null) is not IDictionary definitions
        || _allPorts.GetValue(null) is not IEnumerable ports) return;
    var local = new Dictionary<int, object>();
    foreach (var item in ports) local[(int)_port.GetValue(item)] = item;
    foreach (var entry in Received.Values)
      if (!local.ContainsKey(entry.Port) || !definitions.Contains(entry.Event)) return;
    // Originals are captured once per scheduler instance; for a new instance, the previous one's
    // values are restored first.
    if (_originalScheduler != scheduler) {
      RestoreOriginal();
      _originalScheduler = scheduler; _originalList = list;
      foreach (var item in local) Original[item.Key] = Read(item.Value);
    }
    var ui = _eventsUi.GetValue(null);
    var log = ui == null ? null : _loggedEvents.GetValue(ui) as IList;
    if (ui != _originalUi) { RestoreLog(); _originalUi = ui; _originalLog = log; }
    IList newLog = null;
    if (log != null) {
      // New lists of the same runtime type are built instead of editing the plugin's lists, so
      // those lists stay intact for RestoreOriginal and RestoreLog.
      newLog = (IList)Activator.CreateInstance(log.GetType());
      foreach (var item in log) {
        var entry = Read(item);
        // This runs before the values are overwritten, so a logged port is kept only if its
        // current values already equal the host entry; it is re-added as the port object from
        // AllPorts.
        if (Received.TryGetValue(entry.Port, out var currentEntry) && currentEntry.Equals(entry)) newLog.Add(local[entry.Port]);
      }
    }
    var replacement = (IList)Activator.CreateInstance(list.GetType());
    foreach (var item in local) {
      var found = Received.TryGetValue(item.Key, out var entry);
      // Every known port is written, and ports absent from Received get the -1 sentinel; only
      // ports with an entry go into the new list.
      Apply(item.Value, found ? entry : Removed(item.Key));
      if (found) replacement.Add(item.Value);
    }
    _portsWithEvents.SetValue(scheduler, replacement);
    if (newLog != null) _loggedEvents.SetValue(ui, newLog);
    _appliedRevision = _receivedRevision;
  }

  private static EconomicEventEntry Removed(int port) => new() { Port = port, Event = -1, StartDay = -1, EndDay = -1 };
  private static void RestoreOriginal() {
    // The Unity null check skips a destroyed scheduler; the original list is only reinstated on a
    // live one.
    if (_originalScheduler is UnityEngine.Object scheduler && scheduler != null) {
      if (_allPorts.GetValue(null) is IEnumerable ports)
        foreach (var port in ports)
          if (Original.TryGetValue((int)_port.GetValue(port), out var entry)) Apply(port, entry);
      _portsWithEvents.SetValue(_originalScheduler, _originalList);
    }
    RestoreLog();
    // Clearing _appliedRevision lets the client's own update and save run again until the next
    // apply.
    _originalScheduler = null; _originalList = null; Original.Clear(); _appliedRevision = 0;
  }
  private static void RestoreLog() {
    if (_originalUi is UnityEngine.Object ui && ui != null && _originalLog != null)
      _loggedEvents.SetValue(_originalUi, _originalLog);
    _originalUi = null; _originalLog = null;
  }
  /// <summary>
  /// Restores the client's own values, then forgets all snapshots and revisions, so the host's next
  /// capture is again a full baseline.
  /// </summary>
  internal static void Reset() {
    PatchGuard.Run(RestoreOriginal, Report);
    _host.Clear(); Received.Clear(); _appliedRevision = _receivedRevision = _hostRevision = 0;
    _dirty = true; _requested = false;
  }
}
