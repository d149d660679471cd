/*
 * Mirrors an optional sail emblem plugin's paint across a coop session, binding the plugin's
 * members by reflection in Init. Tick polls installed sails every half second, records each sail's
 * committed paint under its save key in Paint and sends changes. Receive stores incoming paint and
 * queues its key in ApplyPending, which ApplyReceivedPaint writes into installed sails or into the
 * plugin's pending store once no shipyard is open. The host relays accepted paint, and ResyncTo
 * sends a joining peer all shareable paint and then a baseline-end marker; a client's Tick waits
 * for that marker.
 */
namespace SailwindCoop.Sync;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using Steamworks;
using UnityEngine;

/// <summary>Optional sail emblem and paint compatibility.</summary>
internal static class SailCustomizationCompat
{
    public const string Guid = "sampleauthor.sailwind.sailemblems";

    /// <summary>
    /// Last known encoded paint per save key; an empty string means no paint.
    /// </summary>
    static readonly Dictionary<string,string> Paint = new(StringComparer.Ordinal);
    static readonly Dictionary<string,Sail> Installed = new(StringComparer.Ordinal);
    static readonly Dictionary<string,string> PreShipyardPaint = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys whose Paint value still has to be written into the game.
    /// </summary>
    static readonly HashSet<string> ApplyPending = new(StringComparer.Ordinal);
    /// <summary>
    /// Scratch list, so that ApplyPending is not changed while ApplyReceivedPaint loops over it.
    /// </summary>
    static readonly List<string> Applied = new();

    static Type _stateType;
    static MethodInfo _of, _set, _encode, _decode, _key;
    static FieldInfo _current, _committed, _pending;
    public static bool Ready { get; private set; }
    static CoopNet Net => CoopBehaviour.Instance?.Net;
    static bool Host => Net?.Role == Role.Host;
    /// <summary>
    /// A client syncs only if the host advertises the SailCustomization feature.
    /// </summary>
    static bool Active => Ready && (CoopBehaviour.Instance?.PlayingCoop ?? false)
                              && (Host || (Net.HostModFeatures & ModFeatures.SailCustomization) != 0);
    static bool _baselined, _inShipyard;
    static float _remoteRebuildUntil;
    static float _scanAt;
    static CoopLog.Repeat _faults;

    /// <summary>
    /// For 2.5 seconds, sails that disappear keep their Paint entry, and a replaced sail that comes
    /// back unpainted is queued to get its known paint back.
    /// </summary>
    public static void OnRemoteHullRebuild() => _remoteRebuildUntil = Time.unscaledTime + 2.5f;

    public static void Init()
    {
        Ready = false;
        // With the plugin absent, Ready stays false and every public method returns early.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
        var asm = info.Instance.GetType().Assembly;
        var sail = asm.GetType("SailEmblems.SailEmblem", true);
        var store = asm.GetType("SailEmblems.EmblemStore", true);
        _stateType = asm.GetType("SailEmblems.EmblemState", true);
        _of = AccessTools.Method(sail, "Of", new[] { typeof(global::Sail), typeof(bool) });
        _set = AccessTools.Method(sail, "Set", new[] { typeof(global::Sail), _stateType, typeof(bool) });
        _current = AccessTools.Field(sail, "State");
        _committed = AccessTools.Field(sail, "Committed");
        _encode = AccessTools.Method(_stateType, "Encode", Type.EmptyTypes);
        _decode = AccessTools.Method(_stateType, "TryDecode", new[] { typeof(string), _stateType.MakeByRefType() });
        _key = AccessTools.Method(store, "SaveKey", new[] { typeof(global::Sail) });
        _pending = AccessTools.Field(store, "pending");
        // Any missing member or changed field type throws before Ready is set, so Ready stays
        // false.
        if (_of == null || _set == null || _current?.FieldType != _stateType
            || _committed?.FieldType != _stateType || _encode == null || _decode == null || _key == null
            || _pending == null || !typeof(IDictionary).IsAssignableFrom(_pending.FieldType))
            throw new MissingMemberException("Sail Emblems' committed paint contract changed.");
        Ready = true;
        Plugin.Logger.LogInfo("[SailCustomization] Ready for Sail Customization " + info.Metadata.Version);
    }

    public static void Tick()
    {
        if (!Active || (!Host && !_baselined) || Time.unscaledTime < _scanAt) return;
        _scanAt = Time.unscaledTime + 0.5f;
        try
        {
            bool shipyard = GameState.currentShipyard != null;
            // Copied before Scan refills Installed, so that sails removed or replaced since the
            // last scan can be found.
            var previousInstalled = new Dictionary<string,Sail>(Installed, StringComparer.Ordinal);
            Scan();
            if (shipyard && !_inShipyard)
            {
                _inShipyard = true;
                PreShipyardPaint.Clear();
                // Snapshot of each sail's committed paint when a shipyard opens, compared when it
                // closes.
                foreach (var e in Installed) PreShipyardPaint[e.Key] = ReadCommitted(e.Value);
            }
            else if (!shipyard && _inShipyard)
            {
                _inShipyard = false;
                // A queued key whose committed paint changed inside the shipyard is dropped from
                // the queue, so the local edit wins over received paint.
                foreach (var e in Installed)
                    if (ApplyPending.Contains(e.Key))
                    {
                        string changed = ReadCommitted(e.Value);
                        if (changed != (PreShipyardPaint.TryGetValue(e.Key, out var before) ? before : "")) ApplyPending.Remove(e.Key);
                    }
                if (Time.unscaledTime >= _remoteRebuildUntil)
                    foreach (var key in PreShipyardPaint.Keys) if (!Installed.ContainsKey(key) && !ApplyPending.Contains(key)) Paint.Remove(key);
                PreShipyardPaint.Clear();
            }
            bool rebuilding = Time.unscaledTime < _remoteRebuildUntil;
            // Outside the shipyard and the rebuild window, paint of sails removed since the last
            // scan is forgotten.
            if (!shipyard && !rebuilding)
                foreach (var key in previousInstalled.Keys)
                    if (!Installed.ContainsKey(key) && !ApplyPending.Contains(key)) Paint.Remove(key);
            ApplyReceivedPaint();
            foreach (var e in Installed)
            {
                if (ApplyPending.Contains(e.Key)) continue;
                string committed = ReadCommitted(e.Value);
                // On first sight a key is recorded, but sent only if its paint is shareable and
                // not blank.
                if (!Paint.TryGetValue(e.Key, out var known)) { Paint[e.Key] = committed; if (SharedPaint(committed).Length > 0) Send(e.Key, committed); continue; }
                if (committed == known) continue;
                // For example, a rebuild swaps in a new Sail whose committed paint is "" while
                // Paint holds a non-empty value: the key is queued to restore that value rather
                // than broadcasting "".
                if (rebuilding && (!previousInstalled.TryGetValue(e.Key, out var old) || old != e.Value) && committed.Length == 0 && known.Length > 0) { ApplyPending.Add(e.Key); continue; }
                Paint[e.Key] = committed;
                // Custom paint is sent as "", so other players clear their copy.
                Send(e.Key, SharedPaint(committed));
            }
        }
        catch (Exception e) { Warn("check committed paint", e); }
    }

    public static void Receive(SailPaintMsg message, NetPeer peer)
    {
        if (!Active) return;
        try
        {
            // On the baseline-end marker a client empties the plugin's pending store, then queues
            // "" for every installed sail the host sent nothing for, so local paint is cleared.
            if (message.BaselineEnd)
            {
                if (Host) return;
                _baselined = true;
                if (_pending.GetValue(null) is IDictionary pending) pending.Clear();
                Scan();
                foreach (string key in Installed.Keys) if (!Paint.ContainsKey(key)) { Paint[key] = ""; ApplyPending.Add(key); }
                ApplyReceivedPaint();
                return;
            }
            if (Host && (Net.FeaturesOf(peer) & ModFeatures.SailCustomization) == 0) return;
            // Rejects empty keys, custom paint and paint the plugin cannot decode.
            if (message.Key.Length == 0 || SharedPaint(message.Paint) != message.Paint || !TryDecode(message.Paint, out _)) return;
            Paint[message.Key] = message.Paint;
            ApplyPending.Add(message.Key);
            // The host applies the paint at once, then relays the message through SendMod, passing
            // the sender.
            if (Host) { Scan(); ApplyReceivedPaint(); Net.SendMod(message, ModFeatures.SailCustomization, DeliveryMethod.ReliableOrdered, peer); }
        }
        catch (Exception e) { Warn("receive committed paint", e); }
    }

    public static void ResyncTo(NetPeer peer)
    {
        if (!Active || !Host || (Net.FeaturesOf(peer) & ModFeatures.SailCustomization) == 0) return;
        try
        {
            // A separate dictionary, so Installed and Tick's change tracking are left alone.
            var installed = new Dictionary<string,Sail>(StringComparer.Ordinal);
            Scan(installed);
            // Paint stored by the plugin for keys not yet known is included, covering sails that
            // are not installed.
            if (_pending.GetValue(null) is IDictionary pending) foreach (DictionaryEntry entry in pending)
                if (entry.Key is string key && !Paint.ContainsKey(key)) Paint[key] = Encode(entry.Value);
            foreach (var e in installed)
                if (!Paint.ContainsKey(e.Key)) Paint[e.Key] = ReadCommitted(e.Value);
            foreach (var e in Paint)
            {
                string shared = SharedPaint(e.Value);
                if (shared.Length > 0) Send(e.Key, shared, peer);
            }
            // Sent last on the same reliable ordered channel, so it arrives after all paint
            // messages.
            peer.Send(new SailPaintMsg { BaselineEnd = true }, DeliveryMethod.ReliableOrdered);
        }
        catch (Exception e) { Warn("send paint baseline", e); }
    }

    public static void Reset()
    {
        Paint.Clear(); Installed.Clear(); PreShipyardPaint.Clear(); ApplyPending.Clear(); Applied.Clear();
        _baselined = _inShipyard = false;
        _remoteRebuildUntil = _scanAt = 0f;
    }

    static void Scan() => Scan(Installed);

    /// <summary>
    /// Null, empty or over-512-character keys are skipped; sails sharing a key leave the last one
    /// found.
    /// </summary>
    static void Scan(Dictionary<string,Sail> installed)
    {
        installed.Clear();
        foreach (var sail in UnityEngine.Object.FindObjectsOfType<global::Sail>())
            if (sail != null && sail.IsInstalled())
            {
                string key = _key.Invoke(null, new object[] { sail }) as string;
                if (key != null && key.Length > 0 && key.Length <= 512) installed[key] = sail;
            }
    }

    static void ApplyReceivedPaint()
    {
        // While a shipyard is open nothing is applied and every key stays queued.
        if (GameState.currentShipyard != null)
            return;
        Applied.Clear();
        var pending = _pending.GetValue(null) as IDictionary;
        // An installed sail is painted if its paint differs; for a key with no installed sail the
        // decoded state goes into the plugin's pending store, or is removed from it when blank.
        // Paint that fails to decode stays queued.
        foreach (string key in ApplyPending)
        {
            string paint = Paint[key];
            if (Installed.TryGetValue(key, out var sail))
            {
                if (ReadCommitted(sail) != paint) Apply(sail, paint);
                pending?.Remove(key);
            }
            else if (pending != null && TryDecode(paint, out var state))
            {
                if (paint.Length == 0) pending.Remove(key);
                else pending[key] = state;
            }
            else continue;
            Applied.Add(key);
        }
        foreach (string key in Applied) ApplyPending.Remove(key);
    }

    static bool TryDecode(string paint, out object state)
    {
        // Blank paint decodes to a fresh default state, which stands for a cleared sail.
        if (paint.Length == 0) { state = Activator.CreateInstance(_stateType); return true; }
        var args = new object[] { paint, null };
        bool ok = (bool)_decode.Invoke(null, args);
        state = args[1];
        return ok;
    }

    static string ReadCommitted(global::Sail sail)
    {
        var proxy = _of.Invoke(null, new object[] { sail, false }) as UnityEngine.Object;
        if (proxy == null) return "";
        // Inside a shipyard the Committed field is read rather than the current State.
        return Encode((GameState.currentShipyard != null ? _committed : _current).GetValue(proxy));
    }

    static string Encode(object state)
    {
        string paint = state == null ? "" : (string)_encode.Invoke(state, null) ?? "";
        // Encoded paint over 2048 characters counts as no paint.
        return paint.Length > 2048 ? "" : paint;
    }

    /// <summary>Custom paint never reaches other clients.</summary>
    static string SharedPaint(string paint)
    {
        // For example "e:custom/abc" returns "", while any other prefix is returned unchanged.
        return paint.StartsWith("e:custom/", StringComparison.Ordinal)
            || paint.StartsWith("p:custom/", StringComparison.Ordinal) ? "" : paint;
    }

    static void Apply(global::Sail sail, string paint)
    {
        if (!TryDecode(paint, out var state)) return;
        _set.Invoke(null, new object[] { sail, state, false });
        // Committed is set too, so reads during a later shipyard visit see the applied paint.
        if (_of.Invoke(null, new object[] { sail, false }) is UnityEngine.Object proxy && proxy != null)
            _committed.SetValue(proxy, state);
    }

    static void Send(string key, string paint, NetPeer peer = null)
    {
        var message = new SailPaintMsg { Key = key, Paint = paint };
        // With a peer the message goes to it alone; without one it goes out through SendMod with
        // the SailCustomization feature.
        if (peer != null) peer.Send(message, DeliveryMethod.ReliableOrdered);
        else Net.SendMod(message, ModFeatures.SailCustomization, DeliveryMethod.ReliableOrdered, null);
    }

    /// <summary>
    /// Errors thrown inside reflected calls are reported by their inner exception.
    /// </summary>
    static void Warn(string step, Exception e) => Plugin.Logger.ReportError("[SailCustomization] Could not " + step, e.InnerException ?? e, ref _faults);
}
