/*
 * Connects an optional horn plugin to crew networking. It finds the plugin through the BepInEx
 * chainloader, resolves the horn type and three of its members by reflection, and adds a Harmony
 * prefix to the horn's per-frame update. A horn held on this machine reports blow start and stop
 * through CrewMusic. Incoming packets record which remote actor is blowing an unheld horn and play
 * that horn's AudioSource at its base volume times the instrument volume. Init must run before
 * ApplyPatches, and Tick periodically refreshes volumes and drops stale entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync;

public static class VikingHornCompat
{
    public const string Guid = "com.hornmod.vikinghorn";
    private const string AssemblyName = "HornMod";
    /// <summary>
    /// Unheld horns currently sounding for a remote actor. While a horn is a key here, the prefix
    /// skips the horn's own update so remote playback controls its AudioSource.
    /// </summary>
    private static readonly Dictionary<ShipItem, RemoteBlow> _remote = new Dictionary<ShipItem, RemoteBlow>();
    /// <summary>
    /// Horns whose last successful send reported blowing, so ReadHorn sends only when the state
    /// changes.
    /// </summary>
    private static readonly HashSet<ShipItem> _sentBlowing = new HashSet<ShipItem>();
    /// <summary>
    /// Reused buffer for collecting keys to remove, because _remote cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private static readonly List<ShipItem> _scratch = new List<ShipItem>();
    private static Type _hornType;
    private static MethodInfo _lateUpdate;
    private static FieldInfo _using;
    private static FieldInfo _baseVolume;
    /// <summary>
    /// Seconds a remote blow survives after its last Playing packet when ItemSync does not report
    /// the sending actor as holding the horn.
    /// </summary>
    private const float BlowGrace = 2f;
    public static bool IsInstalled { get; private set; }
    public static bool SyncEnabled { get; private set; }
    private const float TickInterval = 0.5f;
    /// <summary>
    /// Unscaled time at which Tick next does work. Tick runs at most once per TickInterval.
    /// </summary>
    private static float _nextTick;

    /// <summary>
    /// Clears both flags first so that a repeated call starts from scratch. IsInstalled can be true
    /// while SyncEnabled stays false, because sync needs all three reflected members.
    /// </summary>
    public static void Init()
    {
        IsInstalled = false;
        SyncEnabled = false;
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info == null)
            {
                Plugin.Logger.LogInfo("[HornCompat] Viking Horn not installed.");
                return;
            }
            IsInstalled = true;
            string version = info.Metadata.Version.ToString();
            // Uses the plugin instance's assembly when there is one. Otherwise it scans the loaded
            // assemblies by name.
            Assembly assembly = info.Instance != null ? info.Instance.GetType().Assembly : null;
            if (assembly == null)
            {
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblyName);
            }
            _hornType = assembly?.GetType("HornItem");
            // The empty type array selects the parameterless overload. DeclaredMethod looks only
            // at members declared on the horn type itself, not inherited ones.
            _lateUpdate = _hornType != null ? AccessTools.DeclaredMethod(_hornType, "ExtraLateUpdate", new Type[0]) : null;
            _using = _hornType != null ? AccessTools.Field(_hornType, "usando") : null;
            _baseVolume = _hornType != null ? AccessTools.Field(_hornType, "volumenOriginal") : null;
            SyncEnabled = _lateUpdate != null && _using != null && _baseVolume != null;
            if (SyncEnabled)
            {
                Plugin.Logger.LogInfo("[HornCompat] Viking Horn v" + version + " detected; horn sound sync enabled.");
            }
            else
            {
                Plugin.Logger.LogWarning("[HornCompat] Viking Horn v" + version + " detected, but its members did not resolve. Horn sound sync disabled, so crewmates will not hear each other's horn. Check for a Sailwind Co-op update.");
            }
        }
        catch (Exception ex)
        {
            SyncEnabled = false;
            Plugin.Logger.LogWarning("[HornCompat] Detection threw. Horn sound sync disabled. " + ex);
        }
    }

    /// <summary>
    /// Does nothing unless Init enabled sync. If patching throws, SyncEnabled becomes false, so
    /// OnRemoteHorn then ignores every packet.
    /// </summary>
    public static void ApplyPatches(Harmony harmony)
    {
        if (!SyncEnabled)
        {
            return;
        }
        try
        {
            harmony.Patch(_lateUpdate, new HarmonyMethod(typeof(VikingHornCompat), "LateUpdatePrefix"));
        }
        catch (Exception ex)
        {
            SyncEnabled = false;
            Plugin.Logger.LogWarning("[HornCompat] Patching threw. Horn sound sync disabled. " + ex);
        }
    }

    /// <summary>
    /// Stops and restores the volume of each remotely driven horn, then forgets all state. Clearing
    /// _sentBlowing sends no stop message for local horns.
    /// </summary>
    public static void Reset()
    {
        if (_remote.Count > 0)
        {
            foreach (KeyValuePair<ShipItem, RemoteBlow> pair in _remote)
            {
                if (pair.Key != null)
                {
                    AudioSource sound = pair.Key.GetComponent<AudioSource>();
                    if (sound != null)
                    {
                        if (sound.isPlaying)
                        {
                            sound.Stop();
                        }
                        sound.volume = ReadBaseVolume(pair.Key);
                    }
                }
            }
        }
        _remote.Clear();
        _sentBlowing.Clear();
    }

    /// <summary>
    /// Returns 1 if the reflected read or the cast to float fails.
    /// </summary>
    private static float ReadBaseVolume(ShipItem item)
    {
        try
        {
            return (float)_baseVolume.GetValue(item);
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// A multiplier at or below 0.001 counts as muted and stops playback. Otherwise the volume is
    /// the base volume times mult, for example 0.8 × 0.5 = 0.4, and the sound starts if it is idle.
    /// </summary>
    private static void ApplyRemoteHornVolume(ShipItem item, AudioSource sound, float mult)
    {
        if (sound != null)
        {
            if (mult <= 0.001f)
            {
                sound.volume = 0f;
                if (sound.isPlaying)
                {
                    sound.Stop();
                }
            }
            else
            {
                sound.volume = ReadBaseVolume(item) * mult;
                if (!sound.isPlaying)
                {
                    sound.Play();
                }
            }
        }
    }

    /// <summary>
    /// Harmony runs the original ExtraLateUpdate when this returns true and skips it when this
    /// returns false. After an exception, the error goes to PatchGuard.Fail and the original still
    /// runs.
    /// </summary>
    private static bool LateUpdatePrefix(ShipItem __instance)
    {
        try
        {
            return ReadHorn(__instance);
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Report, ex);
            return true;
        }
    }

    private static void Report(Exception error)
    {
        Plugin.Logger.LogWarning("[HornCompat] " + error.Message);
    }

    /// <summary>
    /// Returns true, so the original update runs, when crew music is inactive or the horn is held.
    /// An unheld horn skips its original update only while it has a remote entry.
    /// </summary>
    private static bool ReadHorn(ShipItem __instance)
    {
        if (__instance == null || !CrewMusic.Active)
        {
            return true;
        }
        // A held horn leaves remote control. Its volume is restored, but a sound that is already
        // playing is not stopped here.
        if (__instance.held != null)
        {
            if (_remote.Remove(__instance))
            {
                AudioSource sound = __instance.GetComponent<AudioSource>();
                if (sound != null)
                {
                    sound.volume = ReadBaseVolume(__instance);
                }
            }
            bool blowing = false;
            try
            {
                // If the reflected read fails, blowing stays false, which reads as "not blowing".
                blowing = (bool)_using.GetValue(__instance);
            }
            catch
            {
            }
            // Sends only when the current state differs from the last state sent. The set changes
            // only when Send succeeds, so a failed send is tried again on the next frame.
            if (blowing != _sentBlowing.Contains(__instance))
            {
                if (Send(__instance, blowing))
                {
                    if (blowing)
                    {
                        _sentBlowing.Add(__instance);
                    }
                    else
                    {
                        _sentBlowing.Remove(__instance);
                    }
                }
            }
            return true;
        }
        // The horn was put down while marked as blowing, so one stop message goes out whether or
        // not the send succeeds.
        if (_sentBlowing.Remove(__instance))
        {
            Send(__instance, blowing: false);
        }
        return !_remote.ContainsKey(__instance);
    }

    private static bool Send(ShipItem horn, bool blowing)
    {
        return CrewMusic.Send(horn, CrewNoteKind.Horn, -1, blowing);
    }

    /// <summary>
    /// Acts only when sync is enabled and the packet's shared item resolves to the horn type. A
    /// Playing packet from a new actor replaces the entry. One from the same actor only refreshes
    /// Since. A stop packet takes effect only when it comes from the actor that owns the entry.
    /// </summary>
    public static void OnRemoteHorn(CrewNoteMsg packet)
    {
        if (SyncEnabled)
        {
            ShipItem horn = ItemSync.Instance?.FindSharedItem(packet.ItemInstanceId, packet.PrefabIndex);
            if (horn != null)
            {
                if (_hornType != null && _hornType.IsInstanceOfType(horn))
                {
                    // The horn is held here, so any remote playback entry is dropped and its
                    // volume restored.
                    if (horn.held != null)
                    {
                        if (_remote.Remove(horn))
                        {
                            AudioSource sound = horn.GetComponent<AudioSource>();
                            if (sound != null)
                            {
                                sound.volume = ReadBaseVolume(horn);
                            }
                        }
                    }
                    else
                    {
                        if (packet.Playing)
                        {
                            if (!_remote.TryGetValue(horn, out RemoteBlow blow) || blow.Actor != packet.Actor)
                            {
                                _remote[horn] = new RemoteBlow
                                {
                                    Actor = packet.Actor,
                                    Since = UnityEngine.Time.unscaledTime
                                };
                            }
                            else
                            {
                                // RemoteBlow is a class, so this updates the stored entry in
                                // place.
                                blow.Since = UnityEngine.Time.unscaledTime;
                            }
                            AudioSource sound = horn.GetComponent<AudioSource>();
                            if (sound != null)
                            {
                                ApplyRemoteHornVolume(horn, sound, CrewMusic.InstrumentVolume);
                            }
                        }
                        else
                        {
                            if (_remote.TryGetValue(horn, out RemoteBlow blow) && blow.Actor == packet.Actor)
                            {
                                _remote.Remove(horn);
                                AudioSource sound = horn.GetComponent<AudioSource>();
                                if (sound != null)
                                {
                                    sound.Stop();
                                    sound.volume = ReadBaseVolume(horn);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Actor 0 is ignored. Matching horns are collected first and then stopped, restored and
    /// removed.
    /// </summary>
    public static void ClearRemoteActor(uint actor)
    {
        if (actor != 0 && _remote.Count != 0)
        {
            _scratch.Clear();
            foreach (KeyValuePair<ShipItem, RemoteBlow> pair in _remote)
            {
                if (pair.Value.Actor == actor)
                {
                    _scratch.Add(pair.Key);
                }
            }
            foreach (ShipItem horn in _scratch)
            {
                if (horn != null)
                {
                    AudioSource sound = horn.GetComponent<AudioSource>();
                    if (sound != null)
                    {
                        if (sound.isPlaying)
                        {
                            sound.Stop();
                        }
                        sound.volume = ReadBaseVolume(horn);
                    }
                }
                _remote.Remove(horn);
            }
            _scratch.Clear();
        }
    }

    /// <summary>
    /// Every 0.5 s while entries exist, it re-applies the instrument volume to live entries and
    /// removes stale ones.
    /// </summary>
    public static void Tick()
    {
        if (_remote.Count > 0 && UnityEngine.Time.unscaledTime >= _nextTick)
        {
            _nextTick = UnityEngine.Time.unscaledTime + TickInterval;
            float instrumentVolume = CrewMusic.InstrumentVolume;
            _scratch.Clear();
            foreach (KeyValuePair<ShipItem, RemoteBlow> pair in _remote)
            {
                // Unity's overloaded equality makes a destroyed horn compare equal to null. Such a
                // horn is still removed from _remote in the second loop.
                if (pair.Key == null || pair.Key.held != null)
                {
                    _scratch.Add(pair.Key);
                }
                else if (!(ItemSync.Instance?.HeldByRemotePlayer(pair.Key, pair.Value.Actor) ?? false) && UnityEngine.Time.unscaledTime - pair.Value.Since > BlowGrace)
                {
                    _scratch.Add(pair.Key);
                }
                else
                {
                    AudioSource sound = pair.Key.GetComponent<AudioSource>();
                    if (sound != null)
                    {
                        ApplyRemoteHornVolume(pair.Key, sound, instrumentVolume);
                    }
                }
            }
            foreach (ShipItem horn in _scratch)
            {
                if (horn != null)
                {
                    AudioSource sound = horn.GetComponent<AudioSource>();
                    if (sound != null)
                    {
                        if (sound.isPlaying)
                        {
                            sound.Stop();
                        }
                        sound.volume = ReadBaseVolume(horn);
                    }
                }
                _remote.Remove(horn);
            }
            _scratch.Clear();
        }
    }

    /// <summary>
    /// Which remote actor owns a horn's playback, and the unscaled time of that actor's most recent
    /// Playing packet.
    /// </summary>
    private class RemoteBlow
    {
        public uint Actor;
        public float Since;
    }
}
