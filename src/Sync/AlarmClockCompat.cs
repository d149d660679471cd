/*
 * Hooks a chronometer alarm from another plugin through reflection so that its settings,
 * dismissals and rings travel between host and guests. Install resolves the needed types and
 * members once, then patches the scroll and alt-activate handlers and the ringer's start. The
 * shared prefix snapshots the clock's record and ringing state, and the postfixes compare against
 * that snapshot: a changed record goes out as Setting, and a ring that stopped goes out as
 * Dismiss. A guest's ring goes out as Wake. OnRemote applies incoming messages, and on the host it
 * recomputes the next due time and relays Setting and Dismiss. ResyncTo gives one peer the host's
 * full record list.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync;

/// Shares an Alarm Clock's settings and dismissals across the crew and lets its
/// ring end the shared sleep. Local edits are captured before Alarm Clock's own
/// handlers run and published after them; the host relays what it accepts.
internal static class AlarmClockCompat
{
    /// <summary>
    /// Plugin identifier looked up in the chainloader; when no loaded plugin has it, Install leaves
    /// Ready false and nothing is shared.
    /// </summary>
    public const string Guid = "com.authorone.sailwind.alarmclock";

    private static Type _alarmType;
    private static PropertyInfo _store, _records, _ringer, _isRinging;
    private static FieldInfo _instanceId, _prefabIndex, _minute, _enabled, _nextDue;
    private static MethodInfo _tryGet, _getOrCreate, _tryNow, _nextOccurrence, _stopRinging;
    private static Runtime.CoopLog.Repeat _faults;
    /// <summary>
    /// Set only at the very end of a successful Install, and every hook checks it directly or
    /// through Active, so no reflective member is touched before it is resolved.
    /// </summary>
    public static bool Ready { get; private set; }

    private static CoopNet Net => Runtime.CoopBehaviour.Instance?.Net;
    /// <summary>
    /// True in co-op when this side is host, or when the host advertised the alarm feature; a guest
    /// whose host lacks it keeps its alarm purely local.
    /// </summary>
    private static bool Active
        => Ready && Runtime.CoopBehaviour.Instance?.PlayingCoop == true
        && (Net.Role == Role.Host
            || (Net.HostModFeatures & ModFeatures.AlarmClock) != 0);

    public static void Install(Harmony harmony)
    {
        // Cleared first so an Install that returns early or throws leaves every hook inert.
        Ready = false;
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
            return;
        var clock = info.Instance.GetType();
        var asm = clock.Assembly;
        // The true argument makes GetType throw for an absent type, so a renamed type fails here
        // instead of leaving a null behind.
        _alarmType = asm.GetType("AlarmClock.ChronometerAlarm", true);
        var ringerType = asm.GetType("AlarmClock.AlarmRinger", true);
        var recordType = asm.GetType("AlarmClock.AlarmRecord", true);
        var storeType = asm.GetType("AlarmClock.AlarmStore", true);
        var schedulerType = asm.GetType("AlarmClock.AlarmScheduler", true);
        var timeType = asm.GetType("AlarmClock.AlarmTime", true);
        _store = AccessTools.Property(clock, "Store");
        _records = AccessTools.Property(storeType, "Records");
        _ringer = AccessTools.Property(_alarmType, "Ringer");
        _isRinging = AccessTools.Property(ringerType, "IsRinging");
        _instanceId = AccessTools.Field(recordType, "InstanceId");
        _prefabIndex = AccessTools.Field(recordType, "PrefabIndex");
        _minute = AccessTools.Field(recordType, "Minute");
        _enabled = AccessTools.Field(recordType, "Enabled");
        _nextDue = AccessTools.Field(recordType, "NextDue");
        // TryGet's third parameter is by reference; after Invoke the record sits in the argument
        // array, which is how Read picks it up.
        _tryGet = AccessTools.Method(storeType, "TryGet",
            new[] { typeof(int), typeof(int), recordType.MakeByRefType() });
        _getOrCreate = AccessTools.Method(storeType, "GetOrCreate", new[] { typeof(int), typeof(int) });
        // TryNow fills a double by reference; ApplySetting reads that time from the argument array
        // only when TryNow returns true.
        _tryNow = AccessTools.Method(schedulerType, "TryNow", new[] { typeof(double).MakeByRefType() });
        _nextOccurrence = AccessTools.Method(timeType, "NextOccurrenceAfter", new[] { typeof(int), typeof(double) });
        _stopRinging = AccessTools.Method(ringerType, "StopRinging", Type.EmptyTypes);
        var scroll = AccessTools.Method(_alarmType, "HandleScroll", Type.EmptyTypes);
        var activate = AccessTools.Method(_alarmType, "OnAltActivate", Type.EmptyTypes);
        var ring = AccessTools.Method(ringerType, "StartRinging", Type.EmptyTypes);
        // AccessTools yields null for a missing member instead of throwing, so all members are
        // checked together before any patch is applied.
        if (_store == null || _records == null || _ringer == null || _isRinging == null
            || _instanceId == null || _prefabIndex == null || _minute == null || _enabled == null || _nextDue == null
            || _tryGet == null || _getOrCreate == null || _tryNow == null
            || _nextOccurrence == null || _stopRinging == null
            || scroll == null || activate == null || ring == null)
        {
            throw new MissingMemberException(
                "Alarm Clock's chronometer, ringer, or saved record contract changed.");
        }
        var self = typeof(AlarmClockCompat);
        // Both edit handlers share one prefix, and Harmony hands the Edit it fills to the matching
        // postfix through __state.
        harmony.Patch(scroll, prefix: new HarmonyMethod(self, nameof(BeforeEdit)),
            postfix: new HarmonyMethod(self, nameof(AfterScroll)));
        harmony.Patch(activate, prefix: new HarmonyMethod(self, nameof(BeforeEdit)),
            postfix: new HarmonyMethod(self, nameof(AfterActivate)));
        harmony.Patch(ring, postfix: new HarmonyMethod(self, nameof(AfterRing)));
        Ready = true;
    }

    /// <summary>
    /// Snapshot taken before an edit handler runs. Saveable stays null for clocks that aren't
    /// shared, which makes both postfixes do nothing. Previous is null when no record existed yet.
    /// </summary>
    private struct Edit
    {
        public SaveablePrefab Saveable;
        public AlarmClockStateMsg Previous;
        public bool Ringing;
    }

    private static bool BeforeEdit(Component __instance, out Edit __state)
    {
        __state = default;
        try
        {
            // Returning true lets the plugin's own handler run unchanged.
            if (!Active) return true;
            var clock = __instance.GetComponent<ShipItemClock>();
            if (clock == null) return true;
            var items = ItemSync.Instance;
            // Returning false skips the handler when interaction is suppressed or another player
            // holds this clock. The postfixes still run with a default Edit, so they send nothing.
            if (InteractionContext.Suppressed
                || (items?.IsRemoteHeld(clock) == true && items.LocalHeldItem != clock))
                return false;
            var saveable = clock.GetComponent<SaveablePrefab>();
            // Only a clock with a positive instance id that ItemSync maps back to this same object
            // is tracked; any other clock edits locally.
            if (saveable == null || saveable.instanceId <= 0
                || items?.FindByInstanceId(saveable.instanceId) != clock)
                return true;
            __state.Saveable = saveable;
            __state.Previous = Read(saveable.instanceId, saveable.prefabIndex);
            var ringer = _ringer.GetValue(__instance, null);
            __state.Ringing = ringer != null && (bool)_isRinging.GetValue(ringer, null);
        }
        catch (Exception e) { Warn("capture edit", e); }
        return true;
    }

    private static void AfterScroll(Edit __state)
    {
        try { PublishSetting(__state); }
        catch (Exception e) { Warn("share scroll", e); }
    }

    private static void AfterActivate(Component __instance, bool __result, Edit __state)
    {
        try
        {
            var saveable = __state.Saveable;
            // A false __result means the alt activation wasn't handled, so nothing is published.
            if (!__result || !Active || saveable == null) return;
            var ringer = _ringer.GetValue(__instance, null);
            // Ringing before and silent after means this activation stopped the ring, so only a
            // Dismiss is sent and no setting.
            if (__state.Ringing && ringer != null && !(bool)_isRinging.GetValue(ringer, null))
            {
                Send(new AlarmClockStateMsg { Action = AlarmClockAction.Dismiss,
                    InstanceId = saveable.instanceId, PrefabIndex = saveable.prefabIndex });
                return;
            }
            PublishSetting(__state);
        }
        catch (Exception e) { Warn("share alt action", e); }
    }

    /// <summary>
    /// Sends the record only when it exists now and is new or differs in minute, enabled flag or
    /// NextDue. A scroll that changed nothing sends nothing; Minute 420 before and 435 after sends
    /// one Setting.
    /// </summary>
    private static void PublishSetting(Edit edit)
    {
        if (!Active || edit.Saveable == null) return;
        var current = Read(edit.Saveable.instanceId, edit.Saveable.prefabIndex);
        if (current != null && (edit.Previous == null || current.Minute != edit.Previous.Minute
            || current.Enabled != edit.Previous.Enabled
            || !current.NextDue.Equals(edit.Previous.NextDue)))
            Send(current);
    }

    private static void AfterRing(Component __instance)
    {
        try
        {
            // Checks Ready and PlayingCoop rather than Active, so the local wake below also
            // happens when the host lacks the feature.
            if (!Ready || Runtime.CoopBehaviour.Instance?.PlayingCoop != true) return;
            var sleep = SleepSync.Instance;
            // Zero when there is no SleepSync or no shared cycle.
            var cycle = sleep?.SharedSleepCycle ?? 0;

            // The ring always wakes the local player; a guest also asks the host
            // to end the shared sleep of the current cycle.
            sleep?.WakeFromClockAlarm(Active ? cycle : 0, false);
            // Wake goes out only from a guest with the feature active and a nonzero cycle.
            if (!Active || cycle == 0 || Net.Role != Role.Client) return;

            var saveable = __instance.GetComponent<SaveablePrefab>();
            // The ringing clock must be a ShipItemClock that ItemSync finds by its instance id.
            if (saveable == null || saveable.instanceId <= 0
                || !(ItemSync.Instance?.FindByInstanceId(saveable.instanceId) is ShipItemClock))
                return;
            Send(new AlarmClockStateMsg { Action = AlarmClockAction.Wake,
                InstanceId = saveable.instanceId, PrefabIndex = saveable.prefabIndex,
                Cycle = cycle });
        }
        catch (Exception e) { Warn("wake from alarm", e); }
    }

    /// The host owns the next due time and relays what it accepts.
    public static void OnRemote(AlarmClockStateMsg message, NetPeer peer)
    {
        try
        {
            if (!Active || message.InstanceId <= 0) return;
            bool host = Net.Role == Role.Host;
            var clock = ItemSync.Instance?.FindByInstanceId(message.InstanceId) as ShipItemClock;
            // The host accepts a message only from a peer that advertised the feature, for a clock
            // it has, with a matching prefab index. Guests skip these checks and apply what the
            // host relays.
            if (host && ((Net.FeaturesOf(peer) & ModFeatures.AlarmClock) == 0 || clock == null
                || clock.GetComponent<SaveablePrefab>()?.prefabIndex != message.PrefabIndex))
                return;

            switch (message.Action)
            {
            case AlarmClockAction.Setting:
                ApplySetting(message, host);
                // ApplySetting wrote the host's NextDue into this same message object, so the
                // relay carries the recomputed time.
                if (host) Send(message);
                break;
            case AlarmClockAction.Dismiss:
                if (clock != null)
                {
                    var alarm = clock.GetComponent(_alarmType);
                    var ringer = alarm == null ? null : _ringer.GetValue(alarm, null);
                    // Stops the ring only when it is currently ringing, so a repeated Dismiss does
                    // nothing.
                    if (ringer != null && (bool)_isRinging.GetValue(ringer, null))
                        _stopRinging.Invoke(ringer, null);
                }
                if (host) Send(message);
                break;
            case AlarmClockAction.Wake:
                // Wake is acted on by the host alone and is not relayed.
                if (host) SleepSync.Instance?.WakeFromClockAlarm(message.Cycle, true);
                break;
            }
        }
        catch (Exception e) { Warn("apply alarm state", e); }
    }

    public static void ResyncTo(NetPeer peer)
    {
        try
        {
            // Host only, and only toward a peer that advertised the feature.
            if (!Active || Net.Role != Role.Host
                || (Net.FeaturesOf(peer) & ModFeatures.AlarmClock) == 0) return;
            var store = _store.GetValue(null, null);
            if (store == null) return;
            // Records is read as a plain IEnumerable because its element type lives in the other
            // assembly. Each record goes to this one peer as a Setting.
            if (_records.GetValue(store, null) is IEnumerable list)
                foreach (var record in list)
                    if (record != null) peer.Send(StateOf(record), DeliveryMethod.ReliableOrdered);
        }
        catch (Exception e) { Warn("send alarm baseline", e); }
    }

    /// <summary>
    /// The host recomputes NextDue: the next occurrence of Minute after the time TryNow gives, or
    /// the record's existing NextDue when TryNow fails. Guests store the host's value as sent.
    /// </summary>
    private static void ApplySetting(AlarmClockStateMsg setting, bool host)
    {
        var store = _store.GetValue(null, null);
        if (store == null) return;
        // GetOrCreate lets a setting arrive for a clock whose record doesn't exist yet.
        var record = _getOrCreate.Invoke(store, new object[] { setting.InstanceId, setting.PrefabIndex });
        if (record == null) return;
        if (host)
        {
            var args = new object[] { 0d };
            setting.NextDue = (bool)_tryNow.Invoke(null, args)
                ? (double)_nextOccurrence.Invoke(null, new object[] { setting.Minute, args[0] })
                : (double)_nextDue.GetValue(record);
        }
        _minute.SetValue(record, setting.Minute);
        _enabled.SetValue(record, setting.Enabled);
        _nextDue.SetValue(record, setting.NextDue);
    }

    /// <summary>
    /// Returns null when there is no store or TryGet finds no record.
    /// </summary>
    private static AlarmClockStateMsg Read(int id, int prefab)
    {
        var store = _store.GetValue(null, null);
        if (store == null) return null;
        var args = new object[] { id, prefab, null };
        return (bool)_tryGet.Invoke(store, args) && args[2] != null ? StateOf(args[2]) : null;
    }

    /// <summary>
    /// Builds a Setting message from a record; used both to publish edits and to resync a peer.
    /// </summary>
    private static AlarmClockStateMsg StateOf(object record) => new AlarmClockStateMsg
    {
        Action = AlarmClockAction.Setting, InstanceId = (int)_instanceId.GetValue(record),
        PrefabIndex = (int)_prefabIndex.GetValue(record), Minute = (int)_minute.GetValue(record),
        Enabled = (bool)_enabled.GetValue(record), NextDue = (double)_nextDue.GetValue(record)
    };

    /// <summary>
    /// Tagged with the alarm feature and sent reliable-ordered, so a Setting and a later Dismiss
    /// keep their order.
    /// </summary>
    private static void Send(AlarmClockStateMsg message)
        => Net.SendMod(message, ModFeatures.AlarmClock, DeliveryMethod.ReliableOrdered);

    /// <summary>
    /// Reflection wraps thrown errors in TargetInvocationException, so the inner exception is
    /// logged when present; _faults is passed along by reference with every report.
    /// </summary>
    private static void Warn(string action, Exception e)
        => Plugin.Logger.ReportError(
            $"[AlarmClockCompat] Could not {action}", e.InnerException ?? e, ref _faults);
}
