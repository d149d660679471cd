/*
 * Mirrors a storm mod's nine custom storms between co-op peers. InstallPatches finds the mod's
 * types by reflection, requires a catalog of exactly nine ids plus every member it uses, patches
 * four of the mod's methods, and only then sets _instance, which makes Ready true. CaptureEnabled
 * packs the active custom storms into a bitmask. Apply reads that mask and the positions that
 * follow the vanilla storms in a storm message, switches each controller on or off, and feeds
 * positions to per-storm interpolators, which Tick keeps advancing. While a client holds current
 * remote state, the patches make the mod's enabled queries, enable calls, mist visibility and
 * cloud update follow that state; Clear restores the locally configured enabled states.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal sealed class BetterStormCompat
    {
        public const string Guid = "DogEggz.BetterStorm";
        /// <summary>
        /// Bit 15 marks that the sender had the custom storms bound; bits 0 to 8 are the per-storm
        /// enabled flags.
        /// </summary>
        private const ushort Present = 0x8000;
        private const int StormCount = 9;
        /// <summary>
        /// This is 500 units squared. A jump larger than this clears the interpolation history
        /// instead of gliding across.
        /// </summary>
        private const float RelocationDistanceSquared = 250000f;
        private static BetterStormCompat _instance;
        private readonly CoopNet _net;
        /// <summary>
        /// Keyed by controller component so the patched methods, which receive the controller
        /// instance, can find its track.
        /// </summary>
        private readonly Dictionary<Component, BetterStormCompat.Track> _tracks
            = new Dictionary<Component, BetterStormCompat.Track>();
        /// <summary>
        /// Indexed by custom storm id, from 0 to 8.
        /// </summary>
        private readonly BetterStormCompat.Track[] _ordered = new BetterStormCompat.Track[StormCount];
        private WanderingStorm[] _storms;
        private WeatherStorms _weather;
        /// <summary>
        /// The number of vanilla storms that come before the custom ones in the bound array.
        /// </summary>
        private int _vanillaCount;
        /// <summary>
        /// Zero means no remote state. Any applied mask includes the Present bit, so it stays
        /// nonzero even when all nine storms are off.
        /// </summary>
        private ushort _remoteMask;
        /// <summary>
        /// True while Apply toggles controllers, so PreSetEnabled lets those calls through.
        /// </summary>
        private bool _changingEnabled;
        /// <summary>
        /// Only the first failure is logged until Clear rearms this flag.
        /// </summary>
        private bool _warned;
        private object _plugin;
        private Type _controller;
        private object[] _ids;
        private PropertyInfo _definition, _showsCloud, _cloudDistance;
        private FieldInfo _definitionId;
        private MethodInfo _isEnabled, _setEnabled, _emitCloud, _applyMistCloud;
        private int _magneticMistId;

        internal static bool Ready => _instance != null;
        internal BetterStormCompat(CoopNet net)
        {
            _net = net;
        }

        /// <summary>
        /// Returns quietly if the mod is absent or disabled, and throws if its structure differs.
        /// Because _instance is set last, any patch installed before a later failure stays inert,
        /// since each handler passes through while _instance is null.
        /// </summary>
        internal void InstallPatches(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo plugin)
                || plugin.Instance == null || !plugin.Instance.enabled)
                return;
            _plugin = plugin.Instance;
            Type pluginType = _plugin.GetType();
            Assembly assembly = pluginType.Assembly;
            _controller = assembly.GetType("BetterStorm.ModStormController", true);
            Type idType = assembly.GetType("BetterStorm.CustomStormId", true);
            Type definitionType = assembly.GetType("BetterStorm.StormDefinition", true);
            Array values = Enum.GetValues(idType);
            // Each enum value must be unique in 0 to 8, and it is stored at the index equal to its
            // value.
            if (values.Length != StormCount)
                throw new InvalidOperationException("Better Storm's storm catalog has changed.");
            _ids = new object[StormCount];
            foreach (object value in values)
            {
                int id = Convert.ToInt32(value);
                if (id < 0 || id >= StormCount)
                    throw new InvalidOperationException("Better Storm's storm IDs have changed.");
                _ids[id] = value;
            }
            _magneticMistId = Convert.ToInt32(Enum.Parse(idType, "MagneticMist"));
            _definition = AccessTools.DeclaredProperty(_controller, "Definition");
            _showsCloud = AccessTools.DeclaredProperty(_controller, "ShowsCloud");
            _cloudDistance = AccessTools.DeclaredProperty(_controller, "CloudDistance");
            _definitionId = AccessTools.DeclaredField(definitionType, "Id");
            _isEnabled = AccessTools.DeclaredMethod(pluginType, "IsEnabled", new[] { idType });
            _setEnabled = AccessTools.DeclaredMethod(_controller, "SetModEnabled", new[] { typeof(bool) });
            _emitCloud = AccessTools.DeclaredMethod(_controller, "SetParticleEmission", new[] { typeof(bool) });
            _applyMistCloud = AccessTools.DeclaredMethod(_controller, "ApplyMistCloud", Type.EmptyTypes);
            MethodInfo customUpdate = AccessTools.DeclaredMethod(_controller, "CustomUpdate", Type.EmptyTypes);
            MethodInfo visible = AccessTools.PropertyGetter(assembly.GetType("BetterStorm.MistAurora", true), "Visible");
            // This also checks that the private fields PreCustomUpdate injects by name exist with
            // these types.
            if (_definition == null || _showsCloud == null || _cloudDistance == null
                || _definitionId == null || _isEnabled == null || _setEnabled == null
                || _emitCloud == null || _applyMistCloud == null || customUpdate == null || visible == null
                || AccessTools.DeclaredField(_controller, "player")?.FieldType != typeof(Transform)
                || AccessTools.DeclaredField(_controller, "oneSecondTimer")?.FieldType != typeof(float)
                || AccessTools.DeclaredField(_controller, "mistCloudShown")?.FieldType != typeof(bool))
                throw new MissingMemberException("Better Storm's controller no longer exposes the fields needed for co-op weather.");
            Type patch = typeof(BetterStormCompat);
            harmony.Patch(customUpdate, prefix: new HarmonyMethod(patch, "PreCustomUpdate"));
            harmony.Patch(_isEnabled, postfix: new HarmonyMethod(patch, "PostIsEnabled"));
            harmony.Patch(_setEnabled, prefix: new HarmonyMethod(patch, "PreSetEnabled"));
            harmony.Patch(visible, prefix: new HarmonyMethod(patch, "PreMistVisible"));
            _instance = this;
            Plugin.Logger.LogInfo("[BetterStorm] Custom storm sync ready for " + plugin.Metadata.Version + ".");
        }

        /// <summary>
        /// Example: if only storms 0 and 3 are active, the mask is 0x8000 | 0x1 | 0x8 = 0x8009. It
        /// returns 0 when nothing can be bound or when reading fails.
        /// </summary>
        internal ushort CaptureEnabled(WanderingStorm[] storms)
        {
            if (!Bind(storms))
                return 0;
            try
            {
                int mask = Present;
                for (int i = 0; i < StormCount; i++)
                {
                    Component controller = _ordered[i]?.Controller;
                    if (controller != null && controller.gameObject.activeSelf)
                        mask |= 1 << i;
                }
                return (ushort)mask;
            }
            catch (Exception error)
            {
                Warn(error);
                return 0;
            }
        }

        /// <summary>
        /// Returns how many leading vanilla storms the caller should still apply. Example: a
        /// message with 14 positions and the Present bit has 5 vanilla storms followed by the nine
        /// custom ones.
        /// </summary>
        internal int Apply(WanderingStorm[] storms, StormStateMsg msg, float interpolationMs)
        {
            bool remoteCustom = (msg.BetterStormEnabled & Present) != 0
                && msg.Pos.Length >= StormCount;
            int vanillaCount = remoteCustom ? msg.Pos.Length - StormCount : msg.Pos.Length;
            if (!Bind(storms))
                return Mathf.Min(storms.Length, vanillaCount);
            // If the vanilla counts differ between the two sides, the mask falls back to Present
            // alone. That turns off all nine custom storms while still marking the remote state as
            // held.
            bool matchingVanilla = remoteCustom && _vanillaCount == vanillaCount;
            _remoteMask = matchingVanilla ? msg.BetterStormEnabled : Present;
            try
            {
                _changingEnabled = true;
                for (int i = 0; i < StormCount; i++)
                {
                    Track track = _ordered[i];
                    bool desired = IsEnabled(_remoteMask, i);
                    if (track.Controller.gameObject.activeSelf != desired)
                        _setEnabled.Invoke(track.Controller, new object[] { desired });
                    // The Active flags are read at the same offset as the positions, vanillaCount
                    // plus the storm id.
                    track.Storm.active = matchingVanilla && desired && msg.Active[vanillaCount + i];
                    if (!matchingVanilla)
                        continue;
                    Vector3 position = msg.Pos[vanillaCount + i];
                    Vector3 travel = position - track.LastPosition;
                    if (travel.sqrMagnitude > RelocationDistanceSquared)
                        track.Pose.Clear();
                    track.LastPosition = position;
                    track.Pose.InterpDelayMs = interpolationMs;
                    // The sample is stamped with the sender's tick and then evaluated at the
                    // current server tick, so the interpolator's delay smooths the motion.
                    track.Pose.Push(msg.Tick, position,
                        track.Storm.transform.rotation, default(Vector3));
                    track.Pose.Apply(track.Storm.transform, _net.Clock.ServerTick);
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
            finally
            {
                _changingEnabled = false;
            }
            // Applying only the smaller count keeps both arrays in range.
            return Mathf.Min(_vanillaCount, vanillaCount);
        }

        /// <summary>
        /// Advances the interpolation between messages, but only while a connected client holds
        /// current remote state.
        /// </summary>
        internal void Tick()
        {
            if (!RemoteStateCurrent)
                return;
            long tick = _net.Clock.ServerTick;
            foreach (Track track in _ordered)
                if (track.Storm != null && track.Pose.HasData)
                    track.Pose.Apply(track.Storm.transform, tick);
        }

        /// <summary>
        /// Reuses the current binding if the weather instance, the storm array and all nine tracks
        /// are unchanged. Otherwise it calls Clear, which also restores local enabled states, and
        /// binds the last nine entries. Each entry's definition id must equal its position among
        /// those nine.
        /// </summary>
        private bool Bind(WanderingStorm[] storms)
        {
            if (!ReferenceEquals(_instance, this))
                return false;
            if (_weather != null && _weather == WeatherStorms.instance && _storms == storms
                && _tracks.Count == StormCount && TracksAlive())
                return true;
            Clear();
            int vanillaCount = storms.Length - StormCount;
            if (vanillaCount < 0)
                return false;
            try
            {
                for (int i = 0; i < StormCount; i++)
                {
                    WanderingStorm storm = storms[vanillaCount + i];
                    Component controller = storm == null ? null : storm.GetComponent(_controller);
                    object definition = controller == null ? null : _definition.GetValue(controller);
                    // A mismatch throws away the partial binding, so the tracks are never half
                    // filled.
                    if (definition == null || Convert.ToInt32(_definitionId.GetValue(definition)) != i)
                    {
                        DropBindings();
                        return false;
                    }
                    Track track = new Track { Storm = storm, Controller = controller };
                    _ordered[i] = track;
                    _tracks.Add(controller, track);
                }
                _weather = WeatherStorms.instance;
                _storms = storms;
                _vanillaCount = vanillaCount;
                return true;
            }
            catch (Exception error)
            {
                DropBindings();
                Warn(error);
                return false;
            }
        }

        /// <summary>
        /// If a remote mask was in force, each bound controller is set back to whatever the mod's
        /// own IsEnabled reports for its id. The bindings are then dropped and warnings rearmed.
        /// </summary>
        internal void Clear()
        {
            bool wasRemote = _remoteMask != 0;
            _remoteMask = 0;
            if (wasRemote)
            {
                try
                {
                    for (int i = 0; i < _ordered.Length; i++)
                    {
                        Track track = _ordered[i];
                        if (track?.Controller == null)
                            continue;
                        bool desired = (bool)_isEnabled.Invoke(_plugin, new[] { _ids[i] });
                        if (track.Controller.gameObject.activeSelf != desired)
                            _setEnabled.Invoke(track.Controller, new object[] { desired });
                    }
                }
                catch (Exception error)
                {
                    Warn(error);
                }
            }
            DropBindings();
            _warned = false;
        }

        private bool TracksAlive()
        {
            for (int i = 0; i < _ordered.Length; i++)
                if (_ordered[i]?.Controller == null || _ordered[i].Storm == null)
                    return false;
            return true;
        }

        private void DropBindings()
        {
            _tracks.Clear();
            Array.Clear(_ordered, 0, _ordered.Length);
            _weather = null;
            _storms = null;
        }

        /// <summary>
        /// Remote state only counts for a connected client, with the same weather instance and no
        /// load in progress.
        /// </summary>
        private bool RemoteStateCurrent => _remoteMask != 0
            && _weather != null && _weather == WeatherStorms.instance
            && _net.Role == Role.Client && _net.State == LinkState.Connected
            && !GameState.currentlyLoading;

        private static bool IsEnabled(ushort mask, int id) => (mask & (1 << id)) != 0;

        /// <summary>
        /// A Harmony postfix that, for ids 0 to 8, replaces the mod's answer with the matching bit
        /// of the remote mask.
        /// </summary>
        private static void PostIsEnabled(object __0, ref bool __result)
        {
            BetterStormCompat instance = _instance;
            if (instance?.RemoteStateCurrent != true)
                return;
            try
            {
                int id = Convert.ToInt32(__0);
                if (id >= 0 && id < StormCount)
                    __result = IsEnabled(instance._remoteMask, id);
            }
            catch (Exception error)
            {
                instance.Warn(error);
            }
        }

        /// <summary>
        /// Returning false skips the original. While remote state is current, this blocks the mod's
        /// own enable changes on bound controllers unless Apply is the caller.
        /// </summary>
        private static bool PreSetEnabled(Component __instance)
            => _instance?.RemoteStateCurrent != true || _instance._changingEnabled
                || !_instance._tracks.ContainsKey(__instance);

        /// <summary>
        /// The mist aurora's visibility follows the active flag of the synced MagneticMist storm
        /// instead of the mod's own check.
        /// </summary>
        private static bool PreMistVisible(ref bool __result)
        {
            BetterStormCompat instance = _instance;
            if (instance?.RemoteStateCurrent != true)
                return true;
            WanderingStorm mist = instance._ordered[instance._magneticMistId]?.Storm;
            __result = mist != null && mist.active;
            return false;
        }

        /// <summary>
        /// Replaces the controller's update for bound storms. Once per unscaled second it finds the
        /// player, falling back to the main camera. It applies the mist cloud only when ShowsCloud
        /// turns on for the MagneticMist storm. It emits cloud particles only when the cloud is
        /// shown and the storm is within CloudDistance on the horizontal plane. It returns false,
        /// even after an error, so the original never runs.
        /// </summary>
        private static bool PreCustomUpdate(Component __instance, ref Transform ___player,
            ref float ___oneSecondTimer, ref bool ___mistCloudShown)
        {
            BetterStormCompat instance = _instance;
            if (instance?.RemoteStateCurrent != true || !instance._tracks.TryGetValue(__instance, out Track track))
                return true;
            try
            {
                ___oneSecondTimer -= Time.unscaledDeltaTime;
                if (___oneSecondTimer > 0f)
                    return false;
                ___oneSecondTimer = 1f;
                if (___player == null && Camera.main != null)
                    ___player = Camera.main.transform;
                if (___player == null)
                    return false;
                Vector3 offset = track.Storm.transform.position - ___player.position;
                offset.y = 0f;
                bool showsCloud = (bool)instance._showsCloud.GetValue(__instance);
                if (ReferenceEquals(track, instance._ordered[instance._magneticMistId]))
                {
                    if (showsCloud && !___mistCloudShown)
                        instance._applyMistCloud.Invoke(__instance, null);
                    ___mistCloudShown = showsCloud;
                }
                float distance = (float)instance._cloudDistance.GetValue(__instance);
                instance._emitCloud.Invoke(__instance,
                    new object[] { showsCloud && offset.sqrMagnitude <= distance * distance });
            }
            catch (Exception error)
            {
                instance.Warn(error);
            }
            return false;
        }

        /// <summary>
        /// Reflection Invoke wraps exceptions thrown by the target method, so the inner message is
        /// logged when there is one.
        /// </summary>
        private void Warn(Exception e)
        {
            if (_warned)
                return;
            _warned = true;
            Plugin.Logger.LogWarning("[BetterStorm] Could not sync custom storms: "
                + (e.InnerException ?? e).Message);
        }

        /// <summary>
        /// Links one custom storm to its mod controller, its last received position and its
        /// interpolation buffer.
        /// </summary>
        private sealed class Track
        {
            internal Component Controller;
            internal WanderingStorm Storm;
            internal Vector3 LastPosition;
            internal readonly NetTransform Pose = new NetTransform();
        }
    }
}
