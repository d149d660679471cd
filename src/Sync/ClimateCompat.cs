/*
 * Mirrors another plugin's weather pressure state from the host to guests through reflection and
 * Harmony patches. InstallPatches resolves every field and method up front and registers the
 * patches; a failed lookup throws before _instance is set, so Ready stays false and the patch
 * callbacks do nothing. On a connected guest, the patched randomizing methods are skipped. On the
 * host, any change marks the state dirty. Tick is polled repeatedly: the host captures and sends a
 * snapshot when it is dirty or the day has changed. A guest applies the newest snapshot queued by
 * Receive once its own day has caught up.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using UnityEngine;
using SailwindCoop;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    // Shared weather pressure for Climate. The host remains the only writer.
    internal sealed class ClimateCompat
    {
        /// <summary>
        /// Plugin id looked up in the chainloader; when that plugin is absent or disabled,
        /// InstallPatches returns and sync stays off.
        /// </summary>
        public const string Guid = "com.raddude.climate";
        /// <summary>
        /// Assigned only as the last step of InstallPatches; the static Harmony callbacks reach
        /// instance state through it, and Receive and Tick ignore any other instance.
        /// </summary>
        private static ClimateCompat _instance;

        private readonly CoopNet _net;
        private Type _cellType;
        private FieldInfo _cells;
        private FieldInfo _systems;
        private FieldInfo _origin;
        private FieldInfo _velocity;
        private FieldInfo _radius;
        private FieldInfo _intensity;
        private FieldInfo _moistureDelta;
        private FieldInfo _spawnDay;
        private FieldInfo _lifespanDays;
        private FieldInfo _systemX;
        private FieldInfo _systemY;
        private FieldInfo _systemAmplitude;
        private MethodInfo _updateWindField;
        /// <summary>
        /// Starts true so the host's first Tick sends a snapshot without waiting for a patched
        /// method to run.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// int.MinValue never equals a real day, so the first host Tick also sends.
        /// </summary>
        private int _daySent = int.MinValue;
        /// <summary>
        /// ServerTick of the newest accepted snapshot; Receive drops anything not newer, so an
        /// older snapshot arriving late cannot overwrite a newer one.
        /// </summary>
        private long _lastTick = long.MinValue;
        /// <summary>
        /// Limits logging to one warning until Clear runs.
        /// </summary>
        private bool _warned;
        /// <summary>
        /// Only the newest received snapshot is kept; it waits here until Tick can apply it.
        /// </summary>
        private ClimateStateMsg _pending;

        internal static bool Ready { get { return _instance != null; } }

        internal ClimateCompat(CoopNet net) { _net = net; }

        internal void InstallPatches(Harmony harmony)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null || !info.Instance.enabled)
                return;

            Assembly asm = info.Instance.GetType().Assembly;
            // throwOnError is true, so a missing type throws out of InstallPatches before
            // _instance is assigned.
            _cellType = asm.GetType("Climate.PressureCell", true);
            Type systemType = asm.GetType("Climate.PressureSystem", true);
            Type windType = asm.GetType("Climate.WindService", true);

            _cells = Field(_cellType, "cells", typeof(IList));
            _systems = Field(systemType, "systems", typeof(IList));
            _origin = Field(_cellType, "origin", typeof(Vector2));
            _velocity = Field(_cellType, "velocity", typeof(Vector2));
            _radius = Field(_cellType, "radius", typeof(float));
            _intensity = Field(_cellType, "intensity", typeof(float));
            _moistureDelta = Field(_cellType, "moistureDelta", typeof(float));
            _spawnDay = Field(_cellType, "spawnDay", typeof(int));
            _lifespanDays = Field(_cellType, "lifespanDays", typeof(int));
            _systemX = Field(systemType, "dx", typeof(float));
            _systemY = Field(systemType, "dy", typeof(float));
            _systemAmplitude = Field(systemType, "da", typeof(float));
            _updateWindField = StaticMethod(windType, "UpdateDailyWindField");

            // The two randomizing methods get both the skipping prefix and the dirty-marking
            // postfix; loading only gets the postfix, so a guest still runs its own load.
            MethodInfo create = StaticMethod(_cellType, "UpdatePressureCells");
            MethodInfo persistentCreate = StaticMethod(systemType, "UpdateAllWiggles");
            MethodInfo load = StaticMethod(_cellType, "LoadPressureCells");
            Type owner = typeof(ClimateCompat);
            HarmonyMethod pre = new HarmonyMethod(owner, "PreRandomize");
            HarmonyMethod post = new HarmonyMethod(owner, "PostChange");
            harmony.Patch(create, pre, post);
            harmony.Patch(persistentCreate, pre, post);
            harmony.Patch(load, null, post);

            _instance = this;
            Plugin.Logger.LogInfo("[Climate] Pressure-state sync ready for " + info.Metadata.Version + ".");
        }

        private static FieldInfo Field(Type owner, string name, Type expected)
        {
            // DeclaredField searches only the type itself. IsAssignableFrom also accepts derived
            // field types, such as a concrete list for IList.
            FieldInfo field = AccessTools.DeclaredField(owner, name);
            if (field == null || !expected.IsAssignableFrom(field.FieldType)) throw new MissingFieldException(owner.FullName, name);
            return field;
        }

        private static MethodInfo StaticMethod(Type owner, string name)
        {
            // The method must be parameterless, static and void because Harmony patches it and
            // Apply invokes it with null target and null arguments.
            MethodInfo method = AccessTools.DeclaredMethod(owner, name, Type.EmptyTypes);
            if (method == null || !method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException(owner.FullName, name);
            return method;
        }

        private bool GuestWorld
        {
            get
            {
                return _net.Role == Role.Client && _net.State == LinkState.Connected &&
                    (_net.HostModFeatures & ModFeatures.Climate) != 0 && GameState.playing && !GameState.currentlyLoading;
            }
        }

        /// <summary>
        /// Returning false skips the original method, so a connected guest never rerolls pressure
        /// locally and only host snapshots change it.
        /// </summary>
        static bool PreRandomize() { return _instance == null || !_instance.GuestWorld; }

        static void PostChange()
        {
            // Only the host marks dirty; on a guest the load postfix does nothing. Exceptions are
            // swallowed here so the patched method still completes.
            try { if (_instance != null && _instance._net.Role == Role.Host) _instance._dirty = true; }
            catch (Exception ex) { if (_instance != null) _instance.Warn(ex); }
        }

        /// <summary>
        /// Forces the host's next Tick to resend even when nothing changed.
        /// </summary>
        internal void Resync() { _dirty = true; }

        internal void Clear()
        {
            // Resets everything, including _lastTick, so snapshots from a new session whose tick
            // count restarts are not dropped as stale.
            _dirty = true;
            _daySent = int.MinValue;
            _lastTick = long.MinValue;
            _pending = null;
            _warned = false;
        }

        internal void Receive(ClimateStateMsg state)
        {
            // A snapshot is dropped if this is not the installed instance, this side is not a
            // client, or the host lacks the feature. It is also dropped if it is not newer; for
            // example, tick 500 arriving after 520 is discarded.
            if (!object.ReferenceEquals(_instance, this) || _net.Role != Role.Client ||
                (_net.HostModFeatures & ModFeatures.Climate) == 0 || state.Tick <= _lastTick) return;
            _lastTick = state.Tick;
            _pending = state;
        }

        internal void Tick()
        {
            if (!object.ReferenceEquals(_instance, this) || _net.State != LinkState.Connected ||
                !GameState.playing || GameState.currentlyLoading) return;
            try
            {
                if (GuestWorld)
                {
                    // The pending snapshot is kept for a later Tick while its day is ahead of the
                    // guest's day, or while Apply returns false. If Apply throws, the catch below
                    // discards it.
                    if (_pending == null || _pending.Day > GameState.day || !Apply(_pending)) return;
                    _pending = null;
                    return;
                }
                // The host sends on a dirty flag and also once per new day, even if no patched
                // method ran.
                if (_net.Role == Role.Host && (_dirty || _daySent != GameState.day))
                {
                    ClimateStateMsg state = Capture();
                    // A null capture leaves _dirty set, so the next Tick retries.
                    if (state == null) return;
                    _net.SendMod(state, ModFeatures.Climate, DeliveryMethod.ReliableOrdered);
                    _dirty = false;
                    _daySent = GameState.day;
                }
            }
            catch (Exception ex) { _pending = null; Warn(ex); }
        }

        private ClimateStateMsg Capture()
        {
            IList cells = _cells.GetValue(null) as IList;
            IList systems = _systems.GetValue(null) as IList;
            if (cells == null || systems == null) return null;
            // More than 255 (byte.MaxValue) cells or systems throws into Tick's catch; _dirty
            // stays true, so every Tick retries while only one warning is logged.
            if (cells.Count > byte.MaxValue || systems.Count > byte.MaxValue)
                throw new InvalidOperationException("Climate registered too many pressure features for the co-op snapshot.");

            ClimateStateMsg state = new ClimateStateMsg();
            state.Day = GameState.day;
            state.Tick = _net.Clock.ServerTick;
            state.Cells = new ClimateCellState[cells.Count];
            // Each system is packed into a Vector3 as x = dx, y = dy, z = da; Apply unpacks it in
            // the same order.
            state.PressureSystems = new Vector3[systems.Count];
            for (int i = 0; i < cells.Count; i++)
            {
                object cell = cells[i];
                state.Cells[i] = new ClimateCellState
                {
                    Origin = (Vector2)_origin.GetValue(cell),
                    Velocity = (Vector2)_velocity.GetValue(cell),
                    Radius = (float)_radius.GetValue(cell),
                    Intensity = (float)_intensity.GetValue(cell),
                    MoistureDelta = (float)_moistureDelta.GetValue(cell),
                    SpawnDay = (int)_spawnDay.GetValue(cell),
                    LifespanDays = (int)_lifespanDays.GetValue(cell)
                };
            }
            for (int i = 0; i < systems.Count; i++)
            {
                object system = systems[i];
                state.PressureSystems[i] = new Vector3(
                    (float)_systemX.GetValue(system),
                    (float)_systemY.GetValue(system),
                    (float)_systemAmplitude.GetValue(system));
            }
            return state;
        }

        private bool Apply(ClimateStateMsg state)
        {
            IList systems = _systems.GetValue(null) as IList;
            IList cells = _cells.GetValue(null) as IList;
            // Returns false so Tick retries, for example when the guest has 0 systems and the host
            // sent 3. With 2 versus 3, the next line throws instead.
            if (systems == null || cells == null || systems.Count == 0 && state.PressureSystems.Length != 0) return false;
            if (systems.Count != state.PressureSystems.Length)
                throw new InvalidOperationException("The host and guest registered different Climate pressure systems. Match their mod sets.");

            // All new cells are built before the live list is cleared, so a failing SetValue
            // leaves the guest's existing cells intact.
            object[] restored = new object[state.Cells.Length];
            for (int i = 0; i < restored.Length; i++)
            {
                ClimateCellState data = state.Cells[i];
                // nonPublic true lets Activator use a non-public parameterless constructor.
                object cell = Activator.CreateInstance(_cellType, true);
                _origin.SetValue(cell, data.Origin);
                _velocity.SetValue(cell, data.Velocity);
                _radius.SetValue(cell, data.Radius);
                _intensity.SetValue(cell, data.Intensity);
                _moistureDelta.SetValue(cell, data.MoistureDelta);
                _spawnDay.SetValue(cell, data.SpawnDay);
                _lifespanDays.SetValue(cell, data.LifespanDays);
                restored[i] = cell;
            }
            // Systems are overwritten in place by index, so the guest's list order must match the
            // host's.
            for (int i = 0; i < systems.Count; i++)
            {
                Vector3 values = state.PressureSystems[i];
                _systemX.SetValue(systems[i], values.x);
                _systemY.SetValue(systems[i], values.y);
                _systemAmplitude.SetValue(systems[i], values.z);
            }
            // The existing list object is refilled rather than replaced, so code holding a
            // reference to it sees the new cells.
            cells.Clear();
            foreach (object cell in restored) cells.Add(cell);
            // The wind field is recomputed after the cells change, so wind reflects the host's
            // pressure.
            _updateWindField.Invoke(null, null);
            return true;
        }

        private void Warn(Exception error)
        {
            if (_warned) return;
            _warned = true;
            // InnerException unwraps the TargetInvocationException thrown by reflective Invoke, so
            // the real cause is logged.
            Plugin.Logger.LogWarning("[Climate] Could not sync pressure: " + (error.InnerException ?? error).Message);
        }
    }
}
