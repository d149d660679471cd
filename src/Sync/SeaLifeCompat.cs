/*
 * Mirrors the host's natural wildlife from an optional wildlife plugin onto guests that run the
 * same plugin. Install reaches the plugin's types and members by reflection, then patches its
 * natural-spawn method so guests stop spawning their own animals. On the host, Tick periodically
 * runs Reconcile, which compares the plugin's natural animal list with HostAnimals and sends
 * reliable spawn and despawn messages, then sends unreliable pose batches. ResyncTo gives a newly
 * joined guest the whole population. On guests, Receive turns these messages into inert Ghost
 * copies, holding spawns in PendingSpawns while loading, and Tick places each ghost from its
 * interpolated pose; Reset clears all per-session state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal static class SeaLifeCompat
    {
        /// <summary>
        /// Key looked up in the BepInEx chainloader; when no plugin instance is registered under
        /// it, Install returns and compatibility stays disabled.
        /// </summary>
        internal const string Guid = "com.yourname.sailwind.sealifeplugin";

        /// <summary>
        /// Seconds between host pose samples, measured in unscaled time: 0.25 gives four pose
        /// rounds per second regardless of game speed.
        /// </summary>
        private const float SampleInterval = 0.25f;
        /// <summary>
        /// Hash of the animator float that carries body bend; AnimationState reads or writes it
        /// only when the controller declares it as a float.
        /// </summary>
        private static readonly int BendHash = Animator.StringToHash("BendAmount");

        /// <summary>
        /// Host side: one entry per tracked plugin animal, keyed by its GameObject so Reconcile can
        /// test membership in the plugin's list.
        /// </summary>
        private static readonly Dictionary<GameObject, HostAnimal> HostAnimals =
            new Dictionary<GameObject, HostAnimal>();
        /// <summary>
        /// Guest side: displayed copies keyed by the network id the host allocated.
        /// </summary>
        private static readonly Dictionary<uint, Ghost> Ghosts = new Dictionary<uint, Ghost>();
        /// <summary>
        /// Guest side: spawns received while loading or before coordinates are ready, keyed by id
        /// so a repeated spawn replaces the older one; Tick flushes them later.
        /// </summary>
        private static readonly Dictionary<uint, SeaLifeMsg> PendingSpawns =
            new Dictionary<uint, SeaLifeMsg>();
        /// <summary>
        /// Scratch lists reused across calls; both are emptied in finally blocks, so a throw never
        /// leaves stale entries behind.
        /// </summary>
        private static readonly List<GameObject> Removed = new List<GameObject>();
        /// <summary>
        /// Capacity 16 matches the batch size at which Tick flushes a pose message.
        /// </summary>
        private static readonly List<SeaLifePose> Sample = new List<SeaLifePose>(16);

        /// <summary>
        /// Reflection handles resolved by Install; they stay null until a plugin instance is found.
        /// </summary>
        private static Component _plugin;
        private static Type _animalType;
        private static Type _effectType;
        private static FieldInfo _natural;
        private static FieldInfo _allLocal;
        private static FieldInfo _species;
        private static FieldInfo _prefabName;
        private static FieldInfo _prefab;
        private static FieldInfo _swimParameter;
        private static FieldInfo _finWhale;
        private static FieldInfo _orca;
        private static PropertyInfo _animalSpecies;
        private static PropertyInfo _swimVelocity;
        private static MethodInfo _setEffectRoot;
        /// <summary>
        /// Unscaled time at which the host may take its next sample; Reset sets it to 0, so the
        /// first eligible tick samples at once.
        /// </summary>
        private static float _nextSample;
        /// <summary>
        /// Set after the first clearing and cleared by Reset, so the next session clears again.
        /// </summary>
        private static bool _localWildlifeRemoved;
        /// <summary>
        /// Limits the missing-model warning to one per session.
        /// </summary>
        private static bool _modelWarning;
        private static CoopLog.Repeat _faults;

        /// <summary>
        /// Becomes true only after every lookup, the asset check and the patch in Install succeed.
        /// </summary>
        internal static bool Enabled { get; private set; }

        private static CoopNet Net => CoopBehaviour.Instance?.Net;
        /// <summary>
        /// Guest mode needs a connected client whose host advertises the SeaLife feature; otherwise
        /// this side keeps its normal local wildlife.
        /// </summary>
        private static bool IsGuest => Enabled &&
            Net?.Role == Role.Client && Net.State == LinkState.Connected &&
            (Net.HostModFeatures & ModFeatures.SeaLife) != 0;

        /// <summary>
        /// Returns quietly when the plugin is not loaded, but throws when a required type, member
        /// or asset is missing; Enabled is set last, so a partial setup never runs.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            BepInEx.PluginInfo info;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info) ||
                info.Instance == null) return;

            _plugin = info.Instance;
            var type = _plugin.GetType();
            var assembly = type.Assembly;
            _animalType = assembly.GetType("MarineAnimalAI");
            var speciesType = assembly.GetType("MarineSpecies");
            _effectType = assembly.GetType("EffectController");
            if (_animalType == null || speciesType == null)
                throw new MissingMemberException("Sea Life wildlife types");

            _natural = AccessTools.Field(type, "naturalAnimals");
            _allLocal = AccessTools.Field(type, "activeAnimals");
            _species = AccessTools.Field(type, "species");
            _animalSpecies = AccessTools.Property(_animalType, "Species");
            _swimVelocity = AccessTools.Property(_animalType, "SwimVelocity");
            _prefabName = AccessTools.Field(speciesType, "PrefabName");
            _prefab = AccessTools.Field(speciesType, "Prefab");
            _swimParameter = AccessTools.Field(speciesType, "SwimSpeedParameter");
            _finWhale = AccessTools.Field(speciesType, "HasFinWhaleAnimations");
            _orca = AccessTools.Field(speciesType, "OrcaAppearanceAndAnimations");
            // The effect setup is optional: without EffectController or its
            // SetEffectRoot(Transform), ghosts are spawned without an effect controller.
            _setEffectRoot = _effectType == null ? null : AccessTools.Method(
                _effectType, "SetEffectRoot", new[] { typeof(Transform) });
            var spawn = AccessTools.Method(type, "TrySpawnNaturalEncounter", Type.EmptyTypes);
            // Confirms at runtime that the plugin's lists and species array exist and that
            // SwimVelocity is a Vector3, which Capture casts without checking.
            if (!(_natural?.GetValue(_plugin) is System.Collections.IList) ||
                !(_allLocal?.GetValue(_plugin) is System.Collections.IList) ||
                !(_species?.GetValue(_plugin) is Array) || _animalSpecies == null ||
                _prefabName == null || _prefab == null ||
                _swimVelocity?.PropertyType != typeof(Vector3) || spawn == null)
                throw new MissingMemberException("Sea Life 0.1.20 spawning and species members");

            // Ghosts are built from species prefab assets; if no species holds one, guests could
            // render nothing, so setup fails.
            bool hasAsset = false;
            foreach (object species in (Array)_species.GetValue(_plugin))
            {
                var asset = _prefab.GetValue(species) as GameObject;
                if (asset != null) hasAsset = true;
            }
            if (!hasAsset) throw new InvalidOperationException("Sea Life animal assets are unavailable");

            // Patch before enabling the compatibility routine.
            harmony.Patch(spawn, prefix: new HarmonyMethod(
                typeof(SeaLifeCompat), nameof(BeforeNaturalSpawn)));
            Enabled = true;
        }

        /// <summary>
        /// Harmony prefix: returning false skips the plugin's natural-spawn method, so guests never
        /// create their own encounters while the host's are mirrored.
        /// </summary>
        private static bool BeforeNaturalSpawn() { return !IsGuest; }

        /// <summary>
        /// Drives both roles; any exception is logged through Warn instead of escaping.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled || Net == null) return;
            try
            {
            if (IsGuest)
            {
                // Runs before the loading check; RemoveLocalWildlife itself waits until loading
                // ends.
                RemoveLocalWildlife();
                if (GameState.currentlyLoading || !CoordSpace.Ready) return;
                // Parked spawns are copied and cleared first, so a spawn that SpawnGhost rejects
                // is dropped rather than retried.
                if (PendingSpawns.Count != 0)
                {
                    var spawns = new List<SeaLifeMsg>(PendingSpawns.Values);
                    PendingSpawns.Clear();
                    foreach (var spawn in spawns) SpawnGhost(spawn);
                }
                // Each ghost is placed from its interpolation buffer at the current server tick.
                foreach (var ghost in Ghosts.Values)
                    if (ghost.Model != null)
                        ghost.Pose.Apply(ghost.Model.transform, Net.Clock.ServerTick);
            }
            else if (Net.Role == Role.Host && CoopBehaviour.Instance?.PlayingCoop == true &&
                     CoordSpace.Ready && Net.HasModPeer(ModFeatures.SeaLife) &&
                     Time.unscaledTime >= _nextSample)
            {
                _nextSample = Time.unscaledTime + SampleInterval;
                long tick = Net.Clock.ServerTick;
                // Reconcile runs first, so spawn messages for new animals are sent before their
                // first poses; guests ignore poses for ids they do not hold.
                Reconcile(tick);
                Sample.Clear();
                try
                {
                    // Poses go out in batches of 16: with 35 animals, Tick sends messages of 16,
                    // 16 and 3.
                    foreach (var animal in HostAnimals.Values)
                    {
                        Sample.Add(Capture(animal));
                        if (Sample.Count == 16) SendSample(tick);
                    }
                    if (Sample.Count != 0) SendSample(tick);
                }
                finally { Sample.Clear(); }
            }
            }
            catch (Exception e) { Warn("tick wildlife", e); }
        }

        /// <summary>
        /// Copies the batch, empties the shared buffer for the next batch, and sends it unreliably;
        /// the next round resends every pose 0.25 s later.
        /// </summary>
        private static void SendSample(long tick)
        {
            var msg = new SeaLifeMsg { Action = SeaLifeAction.Poses, Tick = tick, Poses = Sample.ToArray() };
            Sample.Clear();
            Net.SendMod(msg, ModFeatures.SeaLife, global::LiteNetLib.DeliveryMethod.Unreliable);
        }

        // A new guest needs the current population. Late spawns and removals
        // are sent by Reconcile and reliably cover the remainder of the session.
        internal static void ResyncTo(global::LiteNetLib.NetPeer peer)
        {
            // Only the host answers, and only to peers that advertised the feature.
            if (!Enabled || Net.Role != Role.Host || !CoordSpace.Ready ||
                (Net.FeaturesOf(peer) & ModFeatures.SeaLife) == 0) return;
            try
            {
                long tick = Net.Clock.ServerTick;
                // The joining peer is excluded from Reconcile's broadcasts because the loop below
                // sends it every tracked animal, newly found ones included, which would otherwise
                // arrive twice.
                Reconcile(tick, peer);
                foreach (var animal in HostAnimals.Values) peer.Send(
                    SpawnMessage(animal, tick), global::LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            catch (Exception e) { Warn("resync wildlife", e); }
        }

        /// <summary>
        /// Brings HostAnimals in line with the plugin's natural list. First it drops entries whose
        /// model or AI is destroyed, inactive or no longer listed, sending Despawn. Then it adds
        /// active listed animals that are not yet tracked, sending Spawn. Messages skip the except
        /// peer when one is given.
        /// </summary>
        private static void Reconcile(long tick, global::LiteNetLib.NetPeer except = null)
        {
            if (_plugin == null || !(_natural.GetValue(_plugin) is System.Collections.IList list)) return;
            // Removals are collected first because a Dictionary cannot be changed while it is
            // enumerated.
            Removed.Clear();
            try
            {
                foreach (var pair in HostAnimals)
                {
                    var model = pair.Key;
                    // Unity's overloaded == makes destroyed models and AI components compare equal
                    // to null here.
                    if (model == null || pair.Value.Ai == null ||
                        !model.activeInHierarchy || !list.Contains(model))
                        Removed.Add(model);
                }
                foreach (var model in Removed)
                {
                    HostAnimal animal;
                    if (!HostAnimals.TryGetValue(model, out animal)) continue;
                    HostAnimals.Remove(model);
                    Net.SendMod(new SeaLifeMsg { Action = SeaLifeAction.Despawn, DespawnId = animal.Id },
                        ModFeatures.SeaLife, global::LiteNetLib.DeliveryMethod.ReliableOrdered, except);
                }
            }
            finally { Removed.Clear(); }

            foreach (var child in list)
            {
                var model = child as GameObject;
                // Skips non-GameObject entries, known animals and inactive ones; an inactive
                // animal is picked up on a later reconcile once it is active.
                if (model == null || HostAnimals.ContainsKey(model) || !model.activeInHierarchy) continue;
                var ai = model.GetComponent(_animalType);
                var speciesValue = ai == null ? null : _animalSpecies.GetValue(ai, null);
                var prefabName = speciesValue == null ? null : _prefabName.GetValue(speciesValue) as string;
                // Animals whose species has no prefab name are not tracked, since guests find the
                // ghost's asset by that name.
                if (string.IsNullOrEmpty(prefabName)) continue;
                object orca = _orca?.GetValue(speciesValue);
                // Each animal gets a fresh id from the registry; Male is true only for
                // orca-appearance species whose AI exposes an IsMale property that is true.
                var animal = new HostAnimal
                {
                    Id = Net.Registry.AllocateId(), Model = model, Ai = ai, Prefab = prefabName,
                    Male = orca is bool && (bool)orca &&
                        AccessTools.Property(ai.GetType(), "IsMale")?.GetValue(ai, null) is bool && (bool)AccessTools.Property(ai.GetType(), "IsMale")?.GetValue(ai, null),
                    Animation = new AnimationState(model, _swimParameter?.GetValue(speciesValue) as string)
                };
                HostAnimals.Add(model, animal);
                // Sent reliably, unlike pose batches, because a lost spawn would leave the guest
                // without this ghost for the rest of the session.
                Net.SendMod(SpawnMessage(animal, tick), ModFeatures.SeaLife,
                    global::LiteNetLib.DeliveryMethod.ReliableOrdered, except);
            }
        }

        /// <summary>
        /// Carries the prefab name, scale and sex plus a full initial pose, so the guest can place
        /// and animate the ghost immediately.
        /// </summary>
        private static SeaLifeMsg SpawnMessage(HostAnimal animal, long tick)
        {
            return new SeaLifeMsg
            {
                Action = SeaLifeAction.Spawn, Tick = tick, Prefab = animal.Prefab,
                Scale = animal.Model.transform.localScale, Male = animal.Male,
                Spawn = Capture(animal)
            };
        }

        /// <summary>
        /// Positions are converted from the host's local frame to real coordinates, and guests
        /// convert them back with RealToLocal. Swim starts at 1 and is replaced only when the
        /// animator has the species' swim float.
        /// </summary>
        private static SeaLifePose Capture(HostAnimal animal)
        {
            var transform = animal.Model.transform;
            var pose = new SeaLifePose
            {
                Id = animal.Id,
                Position = CoordSpace.LocalToReal(transform.position),
                Rotation = transform.rotation, Velocity = (Vector3)_swimVelocity.GetValue(animal.Ai, null),
                Swim = 1f
            };
            animal.Animation.Capture(ref pose);
            return pose;
        }

        /// <summary>
        /// Guest entry point for host messages; ignored when this side is not a guest.
        /// </summary>
        internal static void Receive(SeaLifeMsg msg)
        {
            if (!IsGuest || msg == null) return;
            try
            {
                switch (msg.Action)
                {
                    case SeaLifeAction.Spawn:
                        // While loading or before coordinates are ready, a valid spawn is parked;
                        // an invalid one is dropped here instead of waiting.
                        if (!CoordSpace.Ready || GameState.currentlyLoading)
                        {
                            if (ValidPose(msg.Spawn) && Finite(msg.Scale))
                                PendingSpawns[msg.Spawn.Id] = msg;
                        }
                        else
                        {
                            // Removes any parked copy so Tick does not try this id again later.
                            PendingSpawns.Remove(msg.Spawn.Id);
                            SpawnGhost(msg);
                        }
                        break;
                    case SeaLifeAction.Poses:
                        // Poses for ids with no ghost, such as parked spawns, are dropped.
                        foreach (var pose in msg.Poses)
                        {
                            Ghost ghost;
                            if (Ghosts.TryGetValue(pose.Id, out ghost))
                                ghost.Push(pose, msg.Tick);
                        }
                        break;
                    case SeaLifeAction.Despawn:
                        // A despawn cancels both a parked spawn and a live ghost.
                        PendingSpawns.Remove(msg.DespawnId);
                        Ghost previous;
                        if (Ghosts.TryGetValue(msg.DespawnId, out previous))
                        {
                            Ghosts.Remove(msg.DespawnId);
                            if (previous.Model != null) UnityEngine.Object.Destroy(previous.Model);
                        }
                        break;
                }
            }
            catch (Exception e) { Warn("receive wildlife", e); }
        }

        // Guests show the host's wildlife only, so their own natural
        // encounters are removed once.
        private static void RemoveLocalWildlife()
        {
            // Waits while loading; the flag keeps later ticks from repeating the clearing.
            if (_localWildlifeRemoved || _plugin == null || GameState.currentlyLoading) return;
            var natural = (System.Collections.IList)_natural.GetValue(_plugin);
            var all = (System.Collections.IList)_allLocal.GetValue(_plugin);
            // Each natural encounter is also removed from the plugin's all-animals list, so that
            // list keeps no destroyed objects.
            foreach (var child in natural)
            {
                all.Remove(child);
                var model = child as GameObject;
                if (model != null)
                {
                    // Deactivating hides the model at once, because Destroy takes effect only at
                    // the end of the frame.
                    model.SetActive(false);
                    UnityEngine.Object.Destroy(model);
                }
            }
            natural.Clear();
            _localWildlifeRemoved = true;
        }

        /// <summary>
        /// Builds an inert, host-driven copy from the species asset whose PrefabName matches
        /// msg.Prefab ordinally. Duplicate ids, unready coordinates, non-finite data or a missing
        /// plugin make it return without spawning.
        /// </summary>
        private static void SpawnGhost(SeaLifeMsg msg)
        {
            if (Ghosts.ContainsKey(msg.Spawn.Id) || !CoordSpace.Ready || !ValidPose(msg.Spawn) || !Finite(msg.Scale) || _plugin == null)
                return;
            foreach (var info in (Array)_species.GetValue(_plugin))
            {
                if (!string.Equals(_prefabName.GetValue(info) as string, msg.Prefab, StringComparison.Ordinal))
                    continue;
                var asset = _prefab.GetValue(info) as GameObject;
                // A matching species without an asset ends the search and falls through to the
                // one-time warning.
                if (asset == null) break;
                var model = UnityEngine.Object.Instantiate(asset, CoordSpace.RealToLocal(msg.Spawn.Position), msg.Spawn.Rotation);
                try
                {
                    model.name = msg.Prefab + " (crew)";
                    // Parenting keeps the world position, so the spawn point set by Instantiate is
                    // preserved.
                    if (Refs.shiftingWorld != null) model.transform.SetParent(Refs.shiftingWorld, true);
                    model.transform.localScale = msg.Scale;
                    // Colliders, physics and the plugin's AI are switched off, so the copy only
                    // follows network poses.
                    foreach (var collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                    foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
                    {
                        body.isKinematic = true;
                        body.detectCollisions = false;
                    }
                    foreach (var child in model.GetComponentsInChildren(_animalType, true))
                        if (child is Behaviour behaviour) behaviour.enabled = false;
                    // Male orcas are shown by setting the OrcaMale blend shape to full weight on
                    // each mesh that has it.
                    if (msg.Male)
                        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            int index = renderer.sharedMesh != null ? renderer.sharedMesh.GetBlendShapeIndex("OrcaMale") : -1;
                            if (index >= 0) renderer.SetBlendShapeWeight(index, 100f);
                        }
                    var animation = new AnimationState(model, _swimParameter?.GetValue(info) as string);
                    // Fin-whale and orca models get an effect controller rooted
                    // at the displayed model.
                    if (_setEffectRoot != null && (
                        (_finWhale?.GetValue(info) is bool && (bool)_finWhale.GetValue(info)) ||
                        (_orca?.GetValue(info) is bool && (bool)_orca.GetValue(info))))
                    {
                        // The controller goes on the animator's object, or on the model when there
                        // is no animator, and an existing one is reused.
                        var animatorObject = animation.Animator != null
                            ? animation.Animator.gameObject : model;
                        var controller = animatorObject.GetComponent(_effectType)
                            ?? animatorObject.AddComponent(_effectType);
                        _setEffectRoot.Invoke(controller, new object[] { model.transform });
                    }
                    var ghost = new Ghost(model, animation);
                    // The spawn pose seeds the interpolation buffer and the animator before the
                    // ghost is registered.
                    ghost.Push(msg.Spawn, msg.Tick);
                    Ghosts.Add(msg.Spawn.Id, ghost);
                }
                catch { UnityEngine.Object.Destroy(model); throw; }
                // Only the first species with a matching name is used.
                return;
            }
            // Reached when no species matches or when the matching species has no asset; the
            // warning is logged once until Reset.
            if (!_modelWarning)
            {
                _modelWarning = true;
                Plugin.Logger.LogWarning("[Sea Life] Cannot render the host's missing local model " + msg.Prefab);
            }
        }

        /// <summary>
        /// Clears session state for both roles: destroys ghosts, forgets tracked and parked
        /// animals, and rearms the sampling timer, the local removal and the warning.
        /// </summary>
        internal static void Reset()
        {
            foreach (var ghost in Ghosts.Values)
                if (ghost.Model != null) UnityEngine.Object.Destroy(ghost.Model);
            Ghosts.Clear();
            PendingSpawns.Clear();
            HostAnimals.Clear();
            Removed.Clear();
            Sample.Clear();
            _nextSample = 0f;
            _localWildlifeRemoved = false;
            _modelWarning = false;
        }

        /// <summary>
        /// Rejects id 0 and any NaN or infinite component, so bad network data never reaches
        /// transforms or the animator.
        /// </summary>
        private static bool ValidPose(SeaLifePose pose)
        {
            return pose.Id != 0 && Finite(pose.Position) && Finite(pose.Velocity) &&
                Finite(pose.Rotation.x) && Finite(pose.Rotation.y) &&
                Finite(pose.Rotation.z) && Finite(pose.Rotation.w) &&
                Finite(pose.Phase) && Finite(pose.Swim) && Finite(pose.Bend);
        }

        private static bool Finite(Vector3 vector)
        {
            return Finite(vector.x) && Finite(vector.y) && Finite(vector.z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Reflection Invoke wraps exceptions, so the inner exception is logged when there is one.
        /// </summary>
        private static void Warn(string step, Exception e)
        {
            Plugin.Logger.ReportError("[Sea Life] Could not " + step, e.InnerException ?? e, ref _faults);
        }

        /// <summary>
        /// Host-side record tying a plugin animal to its network id and captured appearance.
        /// </summary>
        private sealed class HostAnimal
        {
            internal uint Id;
            internal GameObject Model;
            internal Component Ai;
            internal string Prefab;
            internal bool Male;
            internal AnimationState Animation;
        }

        /// <summary>
        /// Guest-side display copy: its transform follows an interpolation buffer, and its animator
        /// follows the newest pose.
        /// </summary>
        private sealed class Ghost
        {
            internal readonly GameObject Model;
            private readonly AnimationState _animation;
            /// <summary>
            /// Starts at the minimum, so the first pushed pose always drives the animator.
            /// </summary>
            private long _animationTick = long.MinValue;
            /// <summary>
            /// Renders 300 ms behind the server clock and converts real coordinates back to local
            /// ones for display.
            /// </summary>
            internal readonly NetTransform Pose = new NetTransform { InterpDelayMs = 300f, ToWorldPos = CoordSpace.RealToLocal };
            internal Ghost(GameObject model, AnimationState animation)
            {
                Model = model;
                _animation = animation;
            }
            internal void Push(SeaLifePose pose, long tick)
            {
                // Invalid poses are dropped before they reach either buffer.
                if (Model == null || !ValidPose(pose)) return;
                Pose.Push(tick, pose.Position, pose.Rotation, pose.Velocity);
                // Only newer ticks drive the animator, so stale samples
                // cannot restart an animation.
                if (tick <= _animationTick) return;
                _animationTick = tick;
                _animation.Apply(pose);
            }
        }

        /// <summary>
        /// Wraps the model's first Animator, whether active or not, and records which optional
        /// float parameters its controller declares.
        /// </summary>
        private sealed class AnimationState
        {
            internal readonly Animator Animator;
            private readonly int _swimHash;
            private readonly bool _hasSwim;
            private readonly bool _hasBend;
            private int _animation;
            internal AnimationState(GameObject model, string swimParameter)
            {
                Animator = model.GetComponentInChildren<Animator>(true);
                // Without a controller no parameters are registered, so swim and bend are never
                // read or written.
                if (Animator == null || Animator.runtimeAnimatorController == null) return;
                foreach (var parameter in Animator.parameters)
                {
                    // Only float parameters count; the swim name comes from the species and may be
                    // null, which matches no parameter.
                    if (parameter.type != AnimatorControllerParameterType.Float) continue;
                    if (parameter.name == swimParameter) { _hasSwim = true; _swimHash = parameter.nameHash; }
                    if (parameter.nameHash == BendHash) _hasBend = true;
                }
            }
            internal void Capture(ref SeaLifePose pose)
            {
                if (Animator == null || !Animator.isActiveAndEnabled || Animator.layerCount == 0) return;
                // Capture the committed transition target.  Once a guest has
                // had the whole crossfade to join it, CrossFade(target, phase)
                // is otherwise a no-op and the model remains frozen.
                var state = Animator.IsInTransition(0)
                    ? Animator.GetNextAnimatorStateInfo(0)
                    : Animator.GetCurrentAnimatorStateInfo(0);
                pose.Animation = state.fullPathHash;
                // Looping states keep the fractional cycle, so normalizedTime 2.3 becomes 0.3;
                // other states are clamped, so 1.4 becomes 1.
                pose.Phase = state.loop ? Mathf.Repeat(state.normalizedTime, 1f) : Mathf.Clamp01(state.normalizedTime);
                if (_hasSwim) pose.Swim = Animator.GetFloat(_swimHash);
                if (_hasBend) pose.Bend = Animator.GetFloat(BendHash);
            }
            internal void Apply(SeaLifePose pose)
            {
                if (Animator == null || !Animator.isActiveAndEnabled) return;
                if (_hasSwim) Animator.SetFloat(_swimHash, pose.Swim);
                if (_hasBend) Animator.SetFloat(BendHash, pose.Bend);
                // The crossfade is skipped when the state is unchanged, zero or unknown to this
                // controller, so repeated poses do not restart the animation.
                if (pose.Animation == _animation || pose.Animation == 0 ||
                    Animator.layerCount == 0 || !Animator.HasState(0, pose.Animation)) return;
                // Blends over 0.125 of the target state's length on layer 0, starting at the
                // host's phase.
                Animator.CrossFade(pose.Animation, 0.125f, 0, pose.Phase);
                _animation = pose.Animation;
            }
        }
    }
}
