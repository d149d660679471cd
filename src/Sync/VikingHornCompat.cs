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
    /// Maps each horn currently driven by a remote player to the actor blowing it and the time of
    /// the last refresh.
    /// </summary>
    private static readonly Dictionary<ShipItem, RemoteBlow> _remote = new Dictionary<ShipItem, RemoteBlow>();
    /// <summary>
    /// Holds the horns whose last successfully sent state was blowing.
    /// </summary>
    private static readonly HashSet<ShipItem> _sentBlowing = new HashSet<ShipItem>();
    /// <summary>
    /// A reused buffer of keys to remove after enumerating _remote.
    /// </summary>
    private static readonly List<ShipItem> _scratch = new List<ShipItem>();
    private static Type _hornType;
    private static MethodInfo _lateUpdate;
    private static FieldInfo _using;
    private static FieldInfo _baseVolume;
    private const float BlowGrace = 2f;
    public static bool IsInstalled { get; private set; }
    public static bool SyncEnabled { get; private set; }
    private const float TickInterval = 0.5f;
    private static float _nextTick;

    /// <summary>
    /// IsInstalled reports only that the plugin is present. SyncEnabled additionally requires the
    /// update method and both fields to resolve.
    /// </summary>
    public static void Init()
    {
        IsInstalled = false;
        SyncEnabled = false;
        try
        {
            PluginInfo value;
            bool flag = Chainloader.PluginInfos.TryGetValue(Guid, out value);
            bool flag2 = !flag || value == null;
            if (flag2)
            {
                Plugin.Logger.LogInfo("[HornCompat] Viking Horn not installed.");
                return;
            }
            IsInstalled = true;
            string text = value.Metadata.Version.ToString();
            // The assembly is taken from the plugin instance when it exists. Otherwise loaded
            // assemblies are searched by name.
            Assembly assembly = (((UnityEngine.Object)(object)value.Instance != (UnityEngine.Object)null) ? ((object)value.Instance).GetType().Assembly : null);
            bool flag3 = assembly == null;
            if (flag3)
            {
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault((Assembly a) => a.GetName().Name == "HornMod");
            }
            _hornType = assembly?.GetType("HornItem");
            _lateUpdate = ((_hornType != null) ? AccessTools.DeclaredMethod(_hornType, "ExtraLateUpdate", new Type[0]) : null);
            _using = ((_hornType != null) ? AccessTools.Field(_hornType, "usando") : null);
            _baseVolume = ((_hornType != null) ? AccessTools.Field(_hornType, "volumenOriginal") : null);
            SyncEnabled = _lateUpdate != null && _using != null && _baseVolume != null;
            if (SyncEnabled)
            {
                Plugin.Logger.LogInfo("[HornCompat] Viking Horn v" + text + " detected; horn sound sync enabled.");
            }
            else
            {
                Plugin.Logger.LogWarning("[HornCompat] Viking Horn v" + text + " detected, but its members did not resolve. Horn sound sync disabled, so crewmates will not hear each other's horn. Check for a Sailwind Co-op update.");
            }
        }
        catch (Exception ex)
        {
            SyncEnabled = false;
            CoopLog logger = Plugin.Logger;
            string message = "[HornCompat] Detection threw. Horn sound sync disabled. " + ex;
            logger.LogWarning(message);
        }
    }

    /// <summary>
    /// Must run after Init, which resolves _lateUpdate. If patching fails, sync is disabled and
    /// OnRemoteHorn ignores packets.
    /// </summary>
    public static void ApplyPatches(Harmony harmony)
    {
        bool flag = !SyncEnabled;
        if (flag)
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
            CoopLog logger = Plugin.Logger;
            string message = "[HornCompat] Patching threw. Horn sound sync disabled. " + ex;
            logger.LogWarning(message);
        }
    }

    /// <summary>
    /// Stops every remote-driven horn and restores its base volume. Sent states are forgotten
    /// without sending stop messages.
    /// </summary>
    public static void Reset()
    {
        bool flag = _remote.Count > 0;
        if (flag)
        {
            foreach (KeyValuePair<ShipItem, RemoteBlow> item in _remote)
            {
                bool flag2 = (UnityEngine.Object)(object)item.Key == (UnityEngine.Object)null;
                if (!flag2)
                {
                    AudioSource component = ((Component)item.Key).GetComponent<AudioSource>();
                    bool flag3 = (UnityEngine.Object)(object)component != (UnityEngine.Object)null;
                    if (flag3)
                    {
                        bool isPlaying = component.isPlaying;
                        if (isPlaying)
                        {
                            component.Stop();
                        }
                        component.volume = ReadBaseVolume(item.Key);
                    }
                }
            }
        }
        _remote.Clear();
        _sentBlowing.Clear();
    }

    /// <summary>
    /// Falls back to 1 if the field read or the cast to float fails.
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

    private static void ApplyRemoteHornVolume(ShipItem item, AudioSource sound, float mult)
    {
        bool flag = (UnityEngine.Object)(object)sound == (UnityEngine.Object)null;
        if (!flag)
        {
            // A multiplier of 0.001 or less counts as muted, and the sound is stopped rather than
            // left playing almost silently.
            bool flag2 = mult <= 0.001f;
            if (flag2)
            {
                sound.volume = 0f;
                bool isPlaying = sound.isPlaying;
                if (isPlaying)
                {
                    sound.Stop();
                }
            }
            else
            {
                // Volume is scaled from the horn's own base volume. For example, a base of 0.8
                // with a multiplier of 0.5 gives 0.4.
                sound.volume = ReadBaseVolume(item) * mult;
                bool flag3 = !sound.isPlaying;
                if (flag3)
                {
                    sound.Play();
                }
            }
        }
    }

    private static bool LateUpdatePrefix(ShipItem __instance)
    {
        try
        {
            return ReadHorn(__instance);
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Report, ex);
            // After a failure the original update still runs, so the horn keeps working locally.
            return true;
        }
    }

    private static void Report(Exception error)
    {
        Plugin.Logger.LogWarning("[HornCompat] " + error.Message);
    }

    private static bool ReadHorn(ShipItem __instance)
    {
        // With no instance, or with CrewMusic inactive, the original update runs untouched.
        bool flag = (UnityEngine.Object)(object)__instance == (UnityEngine.Object)null || !CrewMusic.Active;
        if (flag)
        {
            return true;
        }
        bool flag2 = (UnityEngine.Object)((PickupableItem)__instance).held != (UnityEngine.Object)null;
        if (flag2)
        {
            // A locally held horn is never driven remotely. Any remote entry is dropped and the
            // base volume is restored.
            bool flag3 = _remote.Remove(__instance);
            if (flag3)
            {
                AudioSource component = ((Component)__instance).GetComponent<AudioSource>();
                bool flag4 = (UnityEngine.Object)(object)component != (UnityEngine.Object)null;
                if (flag4)
                {
                    component.volume = ReadBaseVolume(__instance);
                }
            }
            bool flag5 = false;
            try
            {
                // If the field cannot be read, the horn counts as not blowing.
                flag5 = (bool)_using.GetValue(__instance);
            }
            catch
            {
            }
            // A message goes out only when the blowing state differs from the last one sent
            // successfully. _sentBlowing changes only when Send returns true, so a failed send is
            // retried on the next frame.
            bool flag6 = flag5 != _sentBlowing.Contains(__instance);
            if (flag6)
            {
                bool flag7 = Send(__instance, flag5);
                if (flag7)
                {
                    bool flag8 = flag5;
                    if (flag8)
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
        // The horn was dropped or handed off while reported as blowing, so a stop is sent. The
        // entry is removed even if that send fails.
        bool flag9 = _sentBlowing.Remove(__instance);
        if (flag9)
        {
            Send(__instance, blowing: false);
        }
        // Returning false makes Harmony skip the horn's own ExtraLateUpdate while a remote blow is
        // tracked, so only this class drives its AudioSource. Returning true lets the original
        // run.
        return !_remote.ContainsKey(__instance);
    }

    private static bool Send(ShipItem horn, bool blowing)
    {
        return CrewMusic.Send(horn, CrewNoteKind.Horn, -1, blowing);
    }

    public static void OnRemoteHorn(CrewNoteMsg packet)
    {
        bool flag = !SyncEnabled;
        if (!flag)
        {
            ItemSync instance = ItemSync.Instance;
            ShipItem shipItem = instance?.FindSharedItem(packet.ItemInstanceId, packet.PrefabIndex);
            bool flag2 = (UnityEngine.Object)(object)shipItem == (UnityEngine.Object)null;
            if (!flag2)
            {
                // Shared items that are not of the add-on's horn type are ignored.
                bool flag3 = _hornType == null || !_hornType.IsInstanceOfType(shipItem);
                if (!flag3)
                {
                    // A horn held locally ignores remote packets, and any remote blow on it is
                    // cleared.
                    bool flag4 = (UnityEngine.Object)((PickupableItem)shipItem).held != (UnityEngine.Object)null;
                    if (flag4)
                    {
                        bool flag5 = _remote.Remove(shipItem);
                        if (flag5)
                        {
                            AudioSource component = ((Component)shipItem).GetComponent<AudioSource>();
                            bool flag6 = (UnityEngine.Object)(object)component != (UnityEngine.Object)null;
                            if (flag6)
                            {
                                component.volume = ReadBaseVolume(shipItem);
                            }
                        }
                    }
                    else
                    {
                        bool flag7 = !packet.Playing;
                        if (!flag7)
                        {
                            RemoteBlow remoteBlow;
                            // A start from a different actor takes over the entry. A repeat from
                            // the same actor only refreshes Since, which keeps the sound alive
                            // through Tick.
                            bool flag8 = !_remote.TryGetValue(shipItem, out remoteBlow) || remoteBlow.Actor != packet.Actor;
                            if (flag8)
                            {
                                _remote[shipItem] = new RemoteBlow
                                {
                                    Actor = packet.Actor,
                                    Since = UnityEngine.Time.unscaledTime
                                };
                            }
                            else
                            {
                                remoteBlow.Since = UnityEngine.Time.unscaledTime;
                            }
                            AudioSource component2 = ((Component)shipItem).GetComponent<AudioSource>();
                            bool flag9 = (UnityEngine.Object)(object)component2 == (UnityEngine.Object)null;
                            if (!flag9)
                            {
                                ApplyRemoteHornVolume(shipItem, component2, CrewMusic.InstrumentVolume);
                            }
                        }
                        else
                        {
                            RemoteBlow remoteBlow2;
                            // A stop counts only from the actor that owns the entry, so one
                            // crewmate's stop cannot end another crewmate's blow.
                            bool flag10 = _remote.TryGetValue(shipItem, out remoteBlow2) && remoteBlow2.Actor == packet.Actor;
                            if (flag10)
                            {
                                _remote.Remove(shipItem);
                                AudioSource component3 = ((Component)shipItem).GetComponent<AudioSource>();
                                bool flag11 = (UnityEngine.Object)(object)component3 != (UnityEngine.Object)null;
                                if (flag11)
                                {
                                    component3.Stop();
                                    component3.volume = ReadBaseVolume(shipItem);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public static void ClearRemoteActor(uint actor)
    {
        // Actor 0 and an empty map are ignored.
        bool flag = actor == 0 || _remote.Count == 0;
        if (!flag)
        {
            // Keys are gathered in _scratch before removal so that _remote is not modified during
            // enumeration.
            _scratch.Clear();
            foreach (KeyValuePair<ShipItem, RemoteBlow> item in _remote)
            {
                bool flag2 = item.Value.Actor == actor;
                if (flag2)
                {
                    _scratch.Add(item.Key);
                }
            }
            foreach (ShipItem item2 in _scratch)
            {
                bool flag3 = (UnityEngine.Object)(object)item2 != (UnityEngine.Object)null;
                if (flag3)
                {
                    AudioSource component = ((Component)item2).GetComponent<AudioSource>();
                    bool flag4 = (UnityEngine.Object)(object)component != (UnityEngine.Object)null;
                    if (flag4)
                    {
                        bool isPlaying = component.isPlaying;
                        if (isPlaying)
                        {
                            component.Stop();
                        }
                        component.volume = ReadBaseVolume(item2);
                    }
                }
                _remote.Remove(item2);
            }
            _scratch.Clear();
        }
    }

    public static void Tick()
    {
        bool flag = _remote.Count <= 0 || UnityEngine.Time.unscaledTime < _nextTick;
        if (!flag)
        {
            // Tick runs at most every 0.5 seconds of unscaled time, and only while there are
            // remote entries.
            _nextTick = UnityEngine.Time.unscaledTime + 0.5f;
            float instrumentVolume = CrewMusic.InstrumentVolume;
            // Keys to drop are collected first, because removing from a Dictionary while
            // enumerating it throws.
            _scratch.Clear();
            foreach (KeyValuePair<ShipItem, RemoteBlow> item in _remote)
            {
                bool flag2 = (UnityEngine.Object)(object)item.Key == (UnityEngine.Object)null || (UnityEngine.Object)((PickupableItem)item.Key).held != (UnityEngine.Object)null;
                if (flag2)
                {
                    _scratch.Add(item.Key);
                }
                else if (!(ItemSync.Instance?.HeldByRemotePlayer(item.Key, item.Value.Actor) ?? false) && UnityEngine.Time.unscaledTime - item.Value.Since > 2f)
                {
                    _scratch.Add(item.Key);
                }
                else
                {
                    AudioSource component = ((Component)item.Key).GetComponent<AudioSource>();
                    bool flag3 = (UnityEngine.Object)(object)component != (UnityEngine.Object)null;
                    if (flag3)
                    {
                        ApplyRemoteHornVolume(item.Key, component, instrumentVolume);
                    }
                }
            }
            foreach (ShipItem item2 in _scratch)
            {
                bool flag4 = (UnityEngine.Object)(object)item2 != (UnityEngine.Object)null;
                if (flag4)
                {
                    AudioSource component2 = ((Component)item2).GetComponent<AudioSource>();
                    bool flag5 = (UnityEngine.Object)(object)component2 != (UnityEngine.Object)null;
                    if (flag5)
                    {
                        bool isPlaying = component2.isPlaying;
                        if (isPlaying)
                        {
                            component2.Stop();
                        }
                        component2.volume = ReadBaseVolume(item2);
                    }
                }
                _remote.Remove(item2);
            }
            _scratch.Clear();
        }
    }

    /// <summary>
    /// This is a class rather than a struct so that refreshing Since on the instance taken from
    /// _remote updates the stored entry without writing it back.
    /// </summary>
    private class RemoteBlow
    {
        public uint Actor;
        public float Since;
    }
}
