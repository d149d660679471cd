/*
 * Runs the cosmetic effects for one avatar: pipe exhale puffs, a glowing bowl ember with bowl
 * smoke, water drips, cold-weather breath, voice ripples and underwater bubbles, and the poses of
 * a held oar, spyglass or quadrant. Tick runs the effect steps in a fixed order. It computes a
 * chill factor once and passes it, with the voice inputs, through
 * VoiceAvatarVisuals.ComputeMouthEffects to get emission rates for breath, waves and bubbles.
 * LateTickHeldItems first undoes the pose it saved on its last call, then places eye items at the
 * face and sets arm IK targets; a static list lets RestoreAllEyePoses undo every saved pose at
 * once. Particle systems are built lazily under the avatar root and destroyed by Clear, while
 * materials and textures are static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SailwindCoop.Voice;

namespace SailwindCoop.Sync
{
    internal sealed class AvatarBodyEffects
    {
        /// <summary>
        /// Reflection handles to non-public game fields: the pipe's smoke particle system, the
        /// quadrant's inspecting flag and the spyglass zoom. Every read checks the handle for null
        /// and sits in a try, so a missing field leaves the effect at its default.
        /// </summary>
        static readonly FieldInfo PipeSmokeField = AccessTools.Field(typeof(ShipItemPipe), "smokeParticles");
        static readonly FieldInfo QuadInspectField = AccessTools.Field(typeof(ShipItemQuadrant), "inspecting");
        static readonly FieldInfo SpyZoomField = AccessTools.Field(typeof(ShipItemSpyglass), "currentZoom");
        /// <summary>
        /// Reused buffer for IsNearLitStove, so the stove scan does not allocate a list on each
        /// call. It is cleared on every exit path, so it holds no item references between scans.
        /// </summary>
        static readonly List<ShipItem> _heatScanScratch = new List<ShipItem>();
        /// <summary>
        /// Instances that currently hold a saved eye-item pose. _inEyeOverrides mirrors membership,
        /// so each instance is added at most once.
        /// </summary>
        static readonly List<AvatarBodyEffects> ActiveEyeOverrides = new List<AvatarBodyEffects>();

        /// <summary>
        /// Restores every registered pose with removeFromList false, so the list is not changed
        /// while it is iterated, then empties it in one call. Null entries are skipped.
        /// </summary>
        public static void RestoreAllEyePoses()
        {
            for (int i = ActiveEyeOverrides.Count - 1; i >= 0; i--)
            {
                var o = ActiveEyeOverrides[i];
                o?.RestoreEyePoseInternal(false);
            }
            ActiveEyeOverrides.Clear();
        }
        /// <summary>
        /// Shared across all avatars and built on first use. Clear never destroys them, so later
        /// avatars reuse the same assets.
        /// </summary>
        static Material _sharedSmokeMat;
        static Texture2D _sharedSoftTex;
        static Material _sharedDropMat;
        static Texture2D _sharedWaveTex;
        static Material _sharedWaveMat;
        static Texture2D _sharedBubbleTex;
        static Material _sharedBubbleMat;

        /// <summary>
        /// Pipe state. _exhaleUntil and _inhaleUntil are deadlines on Time.unscaledTime,
        /// _pipeProbeAt limits held-item lookups to one every 0.25 s, and _bowlSmokeAccum carries
        /// the fractional particles between calls.
        /// </summary>
        ParticleSystem _pipeExhale;
        float _exhaleUntil;
        bool _inhaling;
        float _inhaleUntil;
        float _pipeProbeAt;
        ShipItemPipe _cachedPipe;
        ParticleSystem _cachedPipeSmoke;
        float _bowlSmokeAccum;

        Light _emberLight;
        /// <summary>
        /// Ranges 0 to 1. It rises at 6 per second while inhaling and falls at 1 per second
        /// afterwards.
        /// </summary>
        float _emberIntensity;

        ParticleSystem _wetDrips;
        /// <summary>
        /// 0 to 1, set only through SetWetFactor. It drives both the drip rate and the chill
        /// factor.
        /// </summary>
        float _wetFactor;

        ParticleSystem _coldBreath;

        ParticleSystem _voiceWaves;
        ParticleSystem _voiceBubbles;

        /// <summary>
        /// Result of the last stove scan, refreshed at most every 0.5 s of unscaled time.
        /// </summary>
        float _heatProbeAt;
        bool _nearHeatSource;

        /// <summary>
        /// Unscaled-time end of the current oar stroke, and the fractional wake particles carried
        /// between calls.
        /// </summary>
        float _oarUntil;
        float _oarWakeAccum;

        /// <summary>
        /// Pose of the eye item before it was moved to the face, stored relative to the parent it
        /// had when saved. _inEyeOverrides tracks whether this instance is in ActiveEyeOverrides.
        /// </summary>
        ShipItem _eyeItem;
        Transform _eyeParent;
        Vector3 _eyeLocalPos;
        Quaternion _eyeLocalRot;
        bool _inEyeOverrides;

        /// <summary>
        /// Each true call pushes the inhale deadline to 6 s from now, and TickPipeEmber ends
        /// inhaling once that passes even without a false call. A false call stops inhaling at
        /// once.
        /// </summary>
        public void SetPipeInhale(bool active)
        {
            if (active)
            {
                _inhaling = true;
                _inhaleUntil = Time.unscaledTime + 6f;
            }
            else
            {
                _inhaling = false;
            }
        }

        /// <summary>
        /// The duration is clamped to 0.25 to 5.5 s and then capped at 3.2 s, so the puff window is
        /// 0.25 to 3.2 s; for example, 5 gives 3.2 and 0.1 gives 0.25. A null root returns before
        /// the deadline is set. The exhale system is created here on first use, and TickExhale does
        /// nothing until it exists.
        /// </summary>
        public void TriggerPipeExhale(Transform avatarRoot, float durationSec)
        {
            if (avatarRoot == null) return;
            float dur = Mathf.Clamp(durationSec, 0.25f, 5.5f);
            _exhaleUntil = Time.unscaledTime + Mathf.Min(dur, 3.2f);
            EnsureExhaleSystem(avatarRoot, avatarRoot.gameObject.layer);
        }

        /// <summary>
        /// Clamped to 0 to 1. TickWetDrips emits 7 × factor drops per second, so 0.5 gives 3.5 per
        /// second.
        /// </summary>
        public void SetWetFactor(float factor)
        {
            _wetFactor = Mathf.Clamp01(factor);
        }

        /// <summary>
        /// Max lets a stroke lengthen the window but never shorten it. With the window ending at
        /// 10.3, a call at 10.0 with 0.45 moves the end to 10.45, while a call with 0.1 leaves it
        /// at 10.3.
        /// </summary>
        public void TriggerOarStroke(float durationSec = 0.45f)
        {
            _oarUntil = Mathf.Max(_oarUntil, Time.unscaledTime + durationSec);
        }

        /// <summary>
        /// Order matters. TickPipeEmber may end an expired inhale before smoking is read, and
        /// smoking then suppresses cold breath. The chill factor is computed once and used for both
        /// the mouth-effect rates and the breath step.
        /// </summary>
        public void Tick(uint netId, Transform avatarRoot, Transform body, Transform head, Quaternion headWorldRot,
            Transform rightHand, Transform boat, float moveSpeed = 0f, bool lying = false,
            float voiceEnvelope = 0f, bool voiceShout = false, bool voiceUnderwater = false,
            int voiceWaveMode = 2)
        {
            // A null root returns before any effect updates, so particles already emitted are left
            // as they were.
            if (avatarRoot == null) return;
            int layer = avatarRoot.gameObject.layer;
            // Particles simulate in the boat's space when a boat is given, and otherwise in
            // Refs.shiftingWorld, so puffs already emitted travel with that transform instead of
            // being left behind.
            Transform simSpace = (boat != null) ? boat : Refs.shiftingWorld;

            TickExhale(avatarRoot, body, head, headWorldRot, layer, simSpace);
            TickPipeEmber(netId, avatarRoot, head, rightHand, layer);
            TickWetDrips(avatarRoot, body, head, layer, simSpace);

            float chill = ComputeCurrentChillFactor(avatarRoot);
            // True while inhaling or inside the exhale window. Either one keeps cold breath from
            // showing over the smoke.
            bool smoking = _inhaling || Time.unscaledTime < _exhaleUntil;
            VoiceAvatarVisuals.ComputeMouthEffects(voiceEnvelope, voiceShout, voiceUnderwater, voiceWaveMode, chill, smoking, lying,
                out float waveRateHz, out float waveScale, out float bubbleRateHz, out float speechBreathRateHz);
            TickColdBreath(netId, avatarRoot, body, head, headWorldRot, layer, simSpace, moveSpeed, lying, chill,
                smoking, voiceUnderwater, speechBreathRateHz);
            TickVoiceWaves(avatarRoot, body, head, headWorldRot, layer, simSpace, voiceEnvelope, voiceShout,
                waveRateHz, waveScale);
            TickVoiceBubbles(avatarRoot, body, head, headWorldRot, layer, simSpace, voiceShout, bubbleRateHz);
        }

        /// <summary>
        /// True for a quadrant, or for a spyglass whose heldRotationOffset is at least -10, the
        /// same cut-off LateTickHeldItems uses to skip posing a spyglass. It is false for netId 0,
        /// when nothing is held, or when the item's held field is set.
        /// </summary>
        internal static bool IsHoldingTwoHandedEyeItem(uint netId)
        {
            if (netId == 0) return false;
            ShipItem item = ItemSync.Instance?.HeldItemOf(netId);
            if (item == null || item.held != null) return false;
            if (item is ShipItemQuadrant) return true;
            return item is ShipItemSpyglass spy && spy.heldRotationOffset >= -10f;
        }

        /// <summary>
        /// Gives the mouth position and facing used by every mouth-anchored emitter. With a head, a
        /// small face-space offset is added, and the offset depends on whether the head is a direct
        /// child of the root. Without a head it falls back to the body plus 1.48 up, and then to
        /// the root plus 0.88 up.
        /// </summary>
        static void ComputeMouthPose(Transform avatarRoot, Transform body, Transform head, Quaternion headWorldRot,
            out Vector3 mouthPos, out Quaternion faceRot)
        {
            // An all-zero quaternion is the default value, not identity, and is taken to mean that
            // no head rotation was supplied. In that case the root rotation is used.
            faceRot = (headWorldRot.x == 0f && headWorldRot.y == 0f && headWorldRot.z == 0f && headWorldRot.w == 0f)
                ? avatarRoot.rotation : headWorldRot;

            if (head != null)
            {
                // A head parented directly to the root gets a lower, more forward offset than a
                // head nested deeper in the hierarchy.
                Vector3 offset = (head.parent != avatarRoot)
                    ? new Vector3(0f, 0.015f, 0.13f)
                    : new Vector3(0f, -0.05f, 0.16f);
                mouthPos = head.position + faceRot * offset;
                return;
            }

            // The body counts only when it is a separate transform. If it is the root itself, the
            // root fallback's smaller height is used instead.
            if (body != null && body != avatarRoot)
            {
                mouthPos = body.position + avatarRoot.up * 1.48f + faceRot * new Vector3(0f, 0f, 0.14f);
                return;
            }

            mouthPos = avatarRoot.position + avatarRoot.up * 0.88f + faceRot * new Vector3(0f, 0f, 0.15f);
        }

        /// <summary>
        /// Runs after the poses for this frame are set. It restores last call's override first,
        /// then handles the held item: an oar drives its wake, while a spyglass or quadrant is
        /// moved in front of the face and both IK hands are aimed at it. Lying or an active emote
        /// skips the posing.
        /// </summary>
        public void LateTickHeldItems(uint netId, Transform avatarRoot, Transform head,
            Quaternion headWorldRot, AvatarArmIk ik, bool lying, bool emoteActive)
        {
            
            // Runs before the null and netId checks, so an item moved on the previous call gets
            // its saved local pose back even if the avatar is gone or no longer holds it.
            RestoreEyePoseInternal(true);

            if (avatarRoot == null || netId == 0) return;
            ShipItem item = ItemSync.Instance?.HeldItemOf(netId);
            // The accumulator is reset here so a leftover fraction cannot fire a burst the next
            // time an oar is held.
            if (item == null || item.held != null) 
            { 
                _oarWakeAccum = 0f;
                return; 
            }

            if (item is ShipItemOar oar)
            {
                // The wake is shown only inside the stroke window, and only when the oar has a
                // water anchor and active wake particles.
                if (Time.unscaledTime < _oarUntil && oar.waterPos != null && oar.wakeParticles != null && oar.wakeParticles.gameObject.activeInHierarchy)
                {
                    // The water anchor is reset to the oar's origin, then pushed forward at least
                    // 1.1 along its own axis.
                    oar.waterPos.localPosition = Vector3.zero;
                    oar.waterPos.localRotation = Quaternion.identity;
                    float dist = Mathf.Max(1.1f, oar.waterPosDistance);
                    oar.waterPos.Translate(Vector3.forward * dist, Space.Self);

                    try
                    {
                        // The Crest height helper is created lazily and samples the ocean height
                        // at the anchor's horizontal position. If sampling fails or throws, the
                        // anchor keeps the unsampled point.
                        if (oar.height == null)
                            oar.height = new Crest.SampleHeightHelper();
                        Vector3 flat = oar.waterPos.position;
                        oar.height.Init(flat, 0f, false, null);
                        float h;
                        if (oar.height.Sample(out h))
                            oar.waterPos.position = new Vector3(flat.x, h + oar.waterPosHeight, flat.z);
                    }
                    catch { }

                    // Emits 16 wake particles per second, with at most 4 per call. At deltaTime
                    // 0.05 the first call reaches 0.8 and emits nothing, and the next reaches 1.6,
                    // emits 1 and keeps 0.6. A 0.5 s frame gives 8, emits only 4, and drops the
                    // rest.
                    _oarWakeAccum += Time.deltaTime * 16f;
                    int burst = Mathf.FloorToInt(_oarWakeAccum);
                    if (burst > 0) { _oarWakeAccum -= burst; oar.wakeParticles.Emit(Mathf.Min(burst, 4)); }
                }
                return;
            }
            // Any item other than an oar clears the wake accumulator.
            _oarWakeAccum = 0f;

            // The earlier restore has already run, so while lying or emoting the item keeps the
            // pose the game gave it.
            if (lying || emoteActive) return;

            Quaternion faceRot = (headWorldRot.x == 0f && headWorldRot.y == 0f && headWorldRot.z == 0f && headWorldRot.w == 0f)
                ? avatarRoot.rotation : headWorldRot;
            
            // Eye items sit relative to the head, raised 0.07 in face space unless the head is a
            // direct child of the root. Without a head, the point is 0.94 above the root.
            Vector3 headPos = (head != null)
                ? head.position + ((head.parent != avatarRoot) ? faceRot * new Vector3(0f, 0.07f, 0f) : Vector3.zero)
                : avatarRoot.position + avatarRoot.up * 0.94f;

            if (item is ShipItemSpyglass spy)
            {
                if (spy.heldRotationOffset < -10f) return; 
                float zoom01 = 0f;
                // Zoom is clamped to 0 to 1 and stays 0 if the read fails. It moves the spyglass
                // from 0.16 to 0.21 forward; zoom 0.5 gives 0.185.
                try { if (SpyZoomField != null) zoom01 = Mathf.Clamp01((float)SpyZoomField.GetValue(spy)); } catch { }

                // Saved before moving, so the restore on the next call gets the pose from before
                // the override.
                SaveEyePose(spy);

                Vector3 spyPos = headPos + faceRot * new Vector3(0.048f, -0.025f, 0.16f + 0.05f * zoom01);
                spy.transform.position = spyPos;
                spy.transform.rotation = faceRot;

                if (ik != null)
                {
                    // The right hand sits just behind and below the eyepiece, and the left hand
                    // goes out along the barrel, further as zoom grows. Both points are converted
                    // to avatar-root local space before being passed to the IK.
                    Vector3 handR = spyPos - faceRot * new Vector3(0f, 0.015f, 0.04f);
                    Vector3 handL = spyPos + faceRot * new Vector3(-0.02f, -0.02f, 0.14f + 0.06f * zoom01);
                    ik.SetTarget(true, true, avatarRoot.InverseTransformPoint(handR), false);
                    ik.SetTarget(false, true, avatarRoot.InverseTransformPoint(handL), false);
                }
                return;
            }

            if (item is ShipItemQuadrant quad)
            {
                bool inspect = false;
                try { if (QuadInspectField != null) inspect = (bool)QuadInspectField.GetValue(quad); } catch { }

                SaveEyePose(quad);

                // While inspecting, the quadrant is held lower and farther from the face than in
                // its normal sighting position.
                Vector3 lvl = inspect
                    ? new Vector3(0.015f, -0.11f, 0.28f)
                    : new Vector3(0.042f, -0.032f, 0.22f);
                Vector3 quadPos = headPos + faceRot * lvl;
                quad.transform.position = quadPos;
                quad.transform.rotation = faceRot;

                // Called after the transform is set, so anything it computes sees the posed
                // transform. Exceptions from it are swallowed.
                try { quad.ExtraLateUpdate(); } catch { }

                if (ik != null)
                {
                    Vector3 handR = quadPos + faceRot * new Vector3(0.04f, -0.03f, -0.02f);
                    Vector3 handL = quadPos + faceRot * new Vector3(-0.05f, -0.02f, 0.02f);
                    ik.SetTarget(true, true, avatarRoot.InverseTransformPoint(handR), false);
                    ik.SetTarget(false, true, avatarRoot.InverseTransformPoint(handL), false);
                }
            }
        }

        /// <summary>
        /// Records the local pose against the current parent and registers this instance in
        /// ActiveEyeOverrides only once, however often it is called.
        /// </summary>
        void SaveEyePose(ShipItem item)
        {
            if (item == null) return;
            _eyeItem = item;
            _eyeParent = item.transform.parent;
            _eyeLocalPos = item.transform.localPosition;
            _eyeLocalRot = item.transform.localRotation;
            if (!_inEyeOverrides)
            {
                _inEyeOverrides = true;
                ActiveEyeOverrides.Add(this);
            }
        }

        /// <summary>
        /// The saved item and parent are cleared before anything else, so repeated calls restore at
        /// most once. The local pose is written back only when the item is not held and still has
        /// the same parent, because a local pose relative to a different parent would place it
        /// wrongly. removeFromList is false only from RestoreAllEyePoses, which empties the list
        /// itself.
        /// </summary>
        void RestoreEyePoseInternal(bool removeFromList)
        {
            ShipItem item = _eyeItem;
            Transform parent = _eyeParent;
            _eyeItem = null;
            _eyeParent = null;
            if (removeFromList && _inEyeOverrides)
                ActiveEyeOverrides.Remove(this);
            _inEyeOverrides = false;

            if (item != null && item.held == null && item.transform.parent == parent)
            {
                item.transform.localPosition = _eyeLocalPos;
                item.transform.localRotation = _eyeLocalRot;
            }
        }

        /// <summary>
        /// Puts any overridden item back, resets timers and accumulators, and destroys the
        /// GameObjects of every per-avatar emitter and of the ember light. Each of them is rebuilt
        /// lazily when needed again.
        /// </summary>
        public void Clear()
        {
            RestoreEyePoseInternal(true);
            _inhaling = false;
            _inhaleUntil = 0f;
            _exhaleUntil = 0f;
            _cachedPipe = null;
            _cachedPipeSmoke = null;
            _bowlSmokeAccum = 0f;
            _emberIntensity = 0f;
            _wetFactor = 0f;
            _heatProbeAt = 0f;
            _nearHeatSource = false;
            _oarUntil = 0f;
            _oarWakeAccum = 0f;
            DestroyObj(_pipeExhale); _pipeExhale = null;
            DestroyObj(_emberLight); _emberLight = null;
            DestroyObj(_wetDrips); _wetDrips = null;
            DestroyObj(_coldBreath); _coldBreath = null;
            DestroyObj(_voiceWaves); _voiceWaves = null;
            DestroyObj(_voiceBubbles); _voiceBubbles = null;
        }

        /// <summary>
        /// When the window has ended, emission stops but puffs already in the air finish their
        /// life. Once none remain, the system is stopped and cleared. While it is active, the
        /// emitter follows the mouth each call and is started if it is not playing.
        /// </summary>
        void TickExhale(Transform avatarRoot, Transform body, Transform head, Quaternion headWorldRot, int layer, Transform simSpace)
        {
            if (_pipeExhale == null) return;

            if (_pipeExhale.gameObject.layer != layer)
                _pipeExhale.gameObject.layer = layer;

            float now = Time.unscaledTime;
            bool active = now < _exhaleUntil;

            if (!active)
            {
                var emission = _pipeExhale.emission;
                if (emission.enabled) emission.enabled = false;
                // Already stopped and empty, so there is nothing left to do.
                if (!_pipeExhale.isPlaying && _pipeExhale.particleCount == 0) return;
                if (_pipeExhale.particleCount == 0)
                {
                    _pipeExhale.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    return;
                }
                // Lingering puffs still follow the boat or world space while they fade.
                UpdateSimulationSpace(_pipeExhale, simSpace);
                return;
            }

            Vector3 mouthPos;
            Quaternion faceRot;
            ComputeMouthPose(avatarRoot, body, head, headWorldRot, out mouthPos, out faceRot);

            var trans = _pipeExhale.transform;
            trans.position = mouthPos;
            trans.rotation = faceRot;

            UpdateSimulationSpace(_pipeExhale, simSpace);

            var em = _pipeExhale.emission;
            if (em.enabled != active) em.enabled = active;
            // Play is called only on an active GameObject, since a system under an inactive object
            // cannot play.
            if (active && !_pipeExhale.isPlaying && _pipeExhale.gameObject.activeInHierarchy)
                _pipeExhale.Play();
        }

        /// <summary>
        /// Ends an expired inhale, then while inhaling or while the ember is still visible looks up
        /// the held pipe every 0.25 s. Bowl smoke is emitted through the pipe's own particle
        /// system, and the ember light fades in or out and flickers.
        /// </summary>
        void TickPipeEmber(uint netId, Transform avatarRoot, Transform head, Transform rightHand, int layer)
        {
            float now = Time.unscaledTime;

            if (_inhaling && now >= _inhaleUntil) _inhaling = false;

            bool needProbe = _inhaling || _emberIntensity > 0.01f;
            if (needProbe && now >= _pipeProbeAt)
            {
                _pipeProbeAt = now + 0.25f;
                var item = ItemSync.Instance?.HeldItemOf(netId) as ShipItemPipe;
                // Reflection runs only when the held pipe changes, not on every probe.
                if (item != _cachedPipe)
                {
                    _cachedPipe = item;
                    _cachedPipeSmoke = null;
                    if (item != null && PipeSmokeField != null)
                    {
                        try { _cachedPipeSmoke = PipeSmokeField.GetValue(item) as ParticleSystem; }
                        catch { _cachedPipeSmoke = null; }
                    }
                }
            }
            else if (!_inhaling && _emberIntensity <= 0.01f)
            {
                _cachedPipe = null;
                _cachedPipeSmoke = null;
            }

            if (_inhaling && _cachedPipeSmoke != null)
            {
                // Bowl smoke at 10 particles per second, with at most 3 per call. The accumulator
                // is zeroed whenever inhaling stops or no smoke system is found.
                _bowlSmokeAccum += Time.deltaTime * 10f;
                int burst = Mathf.FloorToInt(_bowlSmokeAccum);
                if (burst > 0)
                {
                    _bowlSmokeAccum -= burst;
                    _cachedPipeSmoke.Emit(Mathf.Min(burst, 3));
                }
            }
            else
            {
                _bowlSmokeAccum = 0f;
            }

            float targetAlpha = _inhaling ? 1f : 0f;
            float ampSpeed = _inhaling ? 6f : 1f;
            // Rising at 6 per second reaches full in about 0.17 s, while falling at 1 per second
            // takes 1 s from full.
            _emberIntensity = Mathf.MoveTowards(_emberIntensity, targetAlpha, Time.deltaTime * ampSpeed);

            // The 0.01 threshold matches needProbe above, so the light is disabled exactly when
            // probing stops.
            if (_emberIntensity <= 0.01f)
            {
                if (_emberLight != null && _emberLight.enabled) _emberLight.enabled = false;
                return;
            }

            // Built on first use as a small orange point light under the avatar root, with no
            // shadows.
            if (_emberLight == null)
            {
                var go = new GameObject("CoopPipeEmber");
                go.layer = layer;
                go.transform.SetParent(avatarRoot, false);
                _emberLight = go.AddComponent<Light>();
                _emberLight.type = LightType.Point;
                _emberLight.color = new Color(1f, 0.45f, 0.14f, 1f);
                _emberLight.range = 0.55f;
                _emberLight.shadows = LightShadows.None;
                _emberLight.renderMode = LightRenderMode.Auto;
            }

            if (_emberLight.gameObject.layer != layer)
                _emberLight.gameObject.layer = layer;

            Vector3 bowlPos;
            // The bowl position falls back in order: the pipe's smoke emitter, the right hand, a
            // point ahead of and below the head, and finally a point ahead at 1.45 above the root.
            if (_cachedPipeSmoke != null) bowlPos = _cachedPipeSmoke.transform.position;
            else if (rightHand != null) bowlPos = rightHand.position;
            else if (head != null) bowlPos = head.position + avatarRoot.forward * 0.22f - avatarRoot.up * 0.06f;
            else bowlPos = avatarRoot.position + avatarRoot.up * 1.45f + avatarRoot.forward * 0.22f;

            _emberLight.transform.position = bowlPos;

            // The sine term runs 0 to 1, so flicker runs 0.35 to 0.6. 11 rad/s is about 1.75
            // cycles per second.
            float flicker = 0.35f + 0.25f * (0.5f + 0.5f * Mathf.Sin(now * 11f));
            _emberLight.intensity = flicker * _emberIntensity;
            if (!_emberLight.enabled) _emberLight.enabled = true;
        }

        /// <summary>
        /// Uses the same fade-out pattern as exhale. The system is created only when wetness is
        /// above 0.01, and after drying it is stopped once its last drop dies.
        /// </summary>
        void TickWetDrips(Transform avatarRoot, Transform body, Transform head, int layer, Transform simSpace)
        {
            bool active = _wetFactor > 0.01f;
            if (!active)
            {
                // When dry and no drops remain, it returns without creating the system.
                if (_wetDrips == null || (!_wetDrips.isPlaying && _wetDrips.particleCount == 0)) return;
            }

            if (_wetDrips == null) EnsureWetDripsSystem(avatarRoot, layer);
            if (_wetDrips == null) return;

            if (_wetDrips.gameObject.layer != layer) _wetDrips.gameObject.layer = layer;

            if (!active)
            {
                var em = _wetDrips.emission;
                if (em.enabled) em.enabled = false;
                if (_wetDrips.particleCount == 0)
                {
                    _wetDrips.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    return;
                }
                UpdateSimulationSpace(_wetDrips, simSpace);
                return;
            }

            Vector3 p0 = (body != null) ? body.position : (avatarRoot.position - avatarRoot.up * 0.5f);
            Vector3 p1 = (head != null) ? head.position : (avatarRoot.position + avatarRoot.up * 0.45f);
            // The emitter sits 55% of the way from body to head: a body at y 1 and a head at y 1.6
            // put it at y 1.33.
            _wetDrips.transform.position = Vector3.Lerp(p0, p1, 0.55f);
            _wetDrips.transform.rotation = avatarRoot.rotation;

            UpdateSimulationSpace(_wetDrips, simSpace);

            var emission = _wetDrips.emission;
            if (emission.enabled != active) emission.enabled = active;
            if (active)
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(7f * _wetFactor);
            if (active && !_wetDrips.isPlaying && _wetDrips.gameObject.activeInHierarchy)
                _wetDrips.Play();
        }

        /// <summary>
        /// The stove scan runs at most every 0.5 s. The night lerp defaults to 0 and the latitude
        /// to 30 when unavailable or throwing. They are combined with rain, wetness and stove
        /// proximity by SitGeometry.ComputeColdBreathFactor.
        /// </summary>
        float ComputeCurrentChillFactor(Transform avatarRoot)
        {
            float now = Time.unscaledTime;
            if (now >= _heatProbeAt)
            {
                _heatProbeAt = now + 0.5f;
                _nearHeatSource = IsNearLitStove(avatarRoot.position);
            }

            float timeOfDay = 0f;
            try { if (Sun.sun != null) timeOfDay = Sun.sun.GetNightLerp(); } catch { }

            float latitude = 30f;
            // The globe coordinate z is used as the latitude input.
            try { if (FloatingOriginManager.instance != null) latitude = FloatingOriginManager.instance.GetGlobeCoords(avatarRoot).z; }
            catch { }

            float rain = GameState.rainIntensity;
            return SitGeometry.ComputeColdBreathFactor(timeOfDay, rain, latitude, _wetFactor, _nearHeatSource);
        }

        void TickColdBreath(uint netId, Transform avatarRoot, Transform body, Transform head, Quaternion headWorldRot,
            int layer, Transform simSpace, float moveSpeed, bool lying, float chill, bool smoking,
            bool voiceUnderwater, float speechBreathRateHz)
        {
            // The breath cycle is 2.4 s when moving faster than 1.5 and 3.6 s otherwise, and
            // breath shows during its first 0.95 s. The netId offset keeps avatars out of step:
            // netId 3 at Time.time 10 gives (10 + 2.13) % 3.6 = 1.33, so no breath is due.
            float period = moveSpeed > 1.5f ? 2.4f : 3.6f;
            float phase = (Time.time + netId * 0.71f) % period;
            // Time.time is scaled, and a time scale of 0 blocks the breath cycle. Speech breath
            // can still keep the emitter active.
            bool breathDue = Time.timeScale > 0f && phase < 0.95f;

            // Breath needs a chill above 0.12, no smoking, not lying, not underwater, and either a
            // due breath cycle or speech breath.
            bool active = !voiceUnderwater && chill > 0.12f && !smoking && !lying
                && (breathDue || speechBreathRateHz > 0.01f);
            if (!active)
            {
                if (_coldBreath == null || (!_coldBreath.isPlaying && _coldBreath.particleCount == 0)) return;
            }

            if (_coldBreath == null) EnsureColdBreathSystem(avatarRoot, layer);
            if (_coldBreath == null) return;

            if (_coldBreath.gameObject.layer != layer) _coldBreath.gameObject.layer = layer;

            if (!active)
            {
                var em = _coldBreath.emission;
                if (em.enabled) em.enabled = false;
                if (_coldBreath.particleCount == 0)
                {
                    _coldBreath.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    return;
                }
                UpdateSimulationSpace(_coldBreath, simSpace);
                return;
            }

            Vector3 mouthPos;
            Quaternion breathRot;
            ComputeMouthPose(avatarRoot, body, head, headWorldRot, out mouthPos, out breathRot);

            var trans = _coldBreath.transform;
            trans.position = mouthPos;
            trans.rotation = breathRot;

            UpdateSimulationSpace(_coldBreath, simSpace);

            var main = _coldBreath.main;
            // The alpha grows with chill: chill 0.5 gives 0.16.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.88f, 0.93f, 0.98f, 0.10f + 0.12f * chill));

            var emission = _coldBreath.emission;
            if (!emission.enabled) emission.enabled = true;
            // The larger of the breath-cycle rate and the speech rate wins. Chill 0.5 on a due
            // breath gives 4 per second, and a speech rate of 6 would override that.
            float rate = Mathf.Max(breathDue ? 8f * chill : 0f, speechBreathRateHz);
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);

            if (!_coldBreath.isPlaying && _coldBreath.gameObject.activeInHierarchy)
                _coldBreath.Play();
        }

        /// <summary>
        /// Active when the computed wave rate exceeds 0.01. Shouting gives longer-lived, faster,
        /// warmer rings. waveScale scales the size, and the voice envelope raises the alpha: 0.5
        /// gives 0.185 normally and 0.31 when shouting.
        /// </summary>
        void TickVoiceWaves(Transform avatarRoot, Transform body, Transform head, Quaternion headWorldRot,
            int layer, Transform simSpace, float voiceEnvelope, bool voiceShout, float waveRateHz, float waveScale)
        {
            bool active = waveRateHz > 0.01f;
            if (!active)
            {
                if (_voiceWaves == null || (!_voiceWaves.isPlaying && _voiceWaves.particleCount == 0)) return;
            }

            if (_voiceWaves == null) EnsureVoiceWavesSystem(avatarRoot, layer);
            if (_voiceWaves == null) return;
            if (_voiceWaves.gameObject.layer != layer) _voiceWaves.gameObject.layer = layer;

            if (!active)
            {
                var emOff = _voiceWaves.emission;
                if (emOff.enabled) emOff.enabled = false;
                if (_voiceWaves.particleCount == 0)
                {
                    _voiceWaves.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    return;
                }
                UpdateSimulationSpace(_voiceWaves, simSpace);
                return;
            }

            Vector3 mouthPos;
            Quaternion faceRot;
            ComputeMouthPose(avatarRoot, body, head, headWorldRot, out mouthPos, out faceRot);

            var trans = _voiceWaves.transform;
            // Pushed 0.04 forward of the mouth along the face.
            trans.position = mouthPos + faceRot * new Vector3(0f, 0f, 0.04f);
            trans.rotation = faceRot;
            UpdateSimulationSpace(_voiceWaves, simSpace);

            var main = _voiceWaves.main;
            main.startLifetime = voiceShout
                ? new ParticleSystem.MinMaxCurve(0.38f, 0.46f)
                : new ParticleSystem.MinMaxCurve(0.30f, 0.36f);
            main.startSpeed = voiceShout
                ? new ParticleSystem.MinMaxCurve(0.65f, 0.82f)
                : new ParticleSystem.MinMaxCurve(0.36f, 0.46f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.042f * waveScale, 0.054f * waveScale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                voiceShout
                    ? new Color(1f, 0.96f, 0.88f, 0.22f + 0.18f * voiceEnvelope)
                    : new Color(0.92f, 0.96f, 1f, 0.12f + 0.13f * voiceEnvelope));

            var emission = _voiceWaves.emission;
            if (!emission.enabled) emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(waveRateHz);

            if (!_voiceWaves.isPlaying && _voiceWaves.gameObject.activeInHierarchy)
                _voiceWaves.Play();
        }

        /// <summary>
        /// Active when the bubble rate exceeds 0.01. The emitter sits just above and ahead of the
        /// mouth, and shouting enlarges the bubbles.
        /// </summary>
        void TickVoiceBubbles(Transform avatarRoot, Transform body, Transform head, Quaternion headWorldRot,
            int layer, Transform simSpace, bool voiceShout, float bubbleRateHz)
        {
            bool active = bubbleRateHz > 0.01f;
            if (!active)
            {
                if (_voiceBubbles == null || (!_voiceBubbles.isPlaying && _voiceBubbles.particleCount == 0)) return;
            }

            if (_voiceBubbles == null) EnsureVoiceBubblesSystem(avatarRoot, layer);
            if (_voiceBubbles == null) return;
            if (_voiceBubbles.gameObject.layer != layer) _voiceBubbles.gameObject.layer = layer;

            if (!active)
            {
                var emOff = _voiceBubbles.emission;
                if (emOff.enabled) emOff.enabled = false;
                if (_voiceBubbles.particleCount == 0)
                {
                    _voiceBubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    return;
                }
                UpdateSimulationSpace(_voiceBubbles, simSpace);
                return;
            }

            Vector3 mouthPos;
            Quaternion faceRot;
            ComputeMouthPose(avatarRoot, body, head, headWorldRot, out mouthPos, out faceRot);

            var trans = _voiceBubbles.transform;
            trans.position = mouthPos + faceRot * new Vector3(0f, 0.01f, 0.03f);
            trans.rotation = faceRot;
            UpdateSimulationSpace(_voiceBubbles, simSpace);

            var main = _voiceBubbles.main;
            main.startSize = voiceShout
                ? new ParticleSystem.MinMaxCurve(0.022f, 0.045f)
                : new ParticleSystem.MinMaxCurve(0.015f, 0.032f);

            var emission = _voiceBubbles.emission;
            if (!emission.enabled) emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(bubbleRateHz);

            if (!_voiceBubbles.isPlaying && _voiceBubbles.gameObject.activeInHierarchy)
                _voiceBubbles.Play();
        }

        /// <summary>
        /// Any stove with heat above 0.01 within 2.8 m counts, since 7.84 is 2.8 squared and
        /// comparing squared distance avoids a square root. An exception during the scan gives
        /// false.
        /// </summary>
        static bool IsNearLitStove(Vector3 pos)
        {
            try
            {
                ShipItemRegistry.Snapshot(_heatScanScratch);
                for (int i = 0; i < _heatScanScratch.Count; i++)
                {
                    // The explicit null test after the type match uses Unity's overloaded
                    // equality, so destroyed stoves are skipped.
                    if (_heatScanScratch[i] is ShipItemStove stove && stove != null && stove.GetHeat() > 0.01f)
                    {
                        if ((stove.transform.position - pos).sqrMagnitude <= 7.84f)
                        {
                            _heatScanScratch.Clear();
                            return true;
                        }
                    }
                }
                _heatScanScratch.Clear();
            }
            catch { _heatScanScratch.Clear(); }
            return false;
        }

        /// <summary>
        /// Builds a looping cone emitter of at most 16 particles on unscaled time. Emission stays
        /// off until TickVoiceWaves turns it on. Particles grow to 3.3 times their size, fade in to
        /// 0.9 alpha at 18% of their life and then out, and are drawn as billboards with the ring
        /// texture. On failure it logs and destroys the partial system.
        /// </summary>
        void EnsureVoiceWavesSystem(Transform avatarRoot, int layer)
        {
            if (_voiceWaves != null) return;
            if (avatarRoot == null) return;

            try
            {
                var go = new GameObject("CoopVoiceWaves");
                go.layer = layer;
                go.transform.SetParent(avatarRoot, false);
                _voiceWaves = go.AddComponent<ParticleSystem>();

                var main = _voiceWaves.main;
                main.playOnAwake = false;
                main.loop = true;
                main.useUnscaledTime = true;
                main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.36f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.36f, 0.46f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.042f, 0.054f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.92f, 0.96f, 1f, 0.22f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
                main.maxParticles = 16;

                var emission = _voiceWaves.emission;
                emission.enabled = false;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

                var shape = _voiceWaves.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 7f;
                shape.radius = 0.01f;

                var sizeLife = _voiceWaves.sizeOverLifetime;
                sizeLife.enabled = true;
                sizeLife.size = new ParticleSystem.MinMaxCurve(
                    1f,
                    new AnimationCurve(
                        new Keyframe(0f, 1f),
                        new Keyframe(1f, 3.3f)));

                var colorLife = _voiceWaves.colorOverLifetime;
                colorLife.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.18f), new GradientAlphaKey(0f, 1f) });
                colorLife.color = new ParticleSystem.MinMaxGradient(g);

                var psRenderer = go.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    psRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                    Material waveMat = CreateUnlitParticleMaterial(ref _sharedWaveMat, GetWaveTexture());
                    if (waveMat != null) psRenderer.sharedMaterial = waveMat;
                    psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    psRenderer.receiveShadows = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[AvatarBodyEffects] EnsureVoiceWavesSystem failed: " + ex.Message);
                DestroyObj(_voiceWaves); _voiceWaves = null;
            }
        }

        /// <summary>
        /// Sphere-shaped emitter of at most 28 bubbles. Negative gravity makes them drift up, and
        /// noise makes them wobble. Alpha fades in quickly, peaking at 12% of their life, and they
        /// use the bubble texture.
        /// </summary>
        void EnsureVoiceBubblesSystem(Transform avatarRoot, int layer)
        {
            if (_voiceBubbles != null) return;
            if (avatarRoot == null) return;

            try
            {
                var go = new GameObject("CoopVoiceBubbles");
                go.layer = layer;
                go.transform.SetParent(avatarRoot, false);
                _voiceBubbles = go.AddComponent<ParticleSystem>();

                var main = _voiceBubbles.main;
                main.playOnAwake = false;
                main.loop = true;
                main.useUnscaledTime = true;
                main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.72f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.10f, 0.20f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.032f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.86f, 0.96f, 1f, 0.52f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.12f);
                main.maxParticles = 28;

                var emission = _voiceBubbles.emission;
                emission.enabled = false;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

                var shape = _voiceBubbles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.02f;

                var noise = _voiceBubbles.noise;
                noise.enabled = true;
                noise.strength = new ParticleSystem.MinMaxCurve(0.07f);
                noise.frequency = 2.4f;

                var colorLife = _voiceBubbles.colorOverLifetime;
                colorLife.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f), new GradientAlphaKey(0f, 1f) });
                colorLife.color = new ParticleSystem.MinMaxGradient(g);

                var psRenderer = go.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    Material bubbleMat = CreateUnlitParticleMaterial(ref _sharedBubbleMat, GetBubbleTexture());
                    if (bubbleMat != null) psRenderer.sharedMaterial = bubbleMat;
                    psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    psRenderer.receiveShadows = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[AvatarBodyEffects] EnsureVoiceBubblesSystem failed: " + ex.Message);
                DestroyObj(_voiceBubbles); _voiceBubbles = null;
            }
        }

        /// <summary>
        /// Cone of 12° with particles growing 2.4 times and rising slightly, at most 18 particles,
        /// using the shared smoke material. The rate set here is replaced by TickColdBreath on
        /// every active call.
        /// </summary>
        void EnsureColdBreathSystem(Transform avatarRoot, int layer)
        {
            if (_coldBreath != null) return;
            if (avatarRoot == null) return;

            try
            {
                var go = new GameObject("CoopColdBreath");
                go.layer = layer;
                go.transform.SetParent(avatarRoot, false);
                _coldBreath = go.AddComponent<ParticleSystem>();

                var main = _coldBreath.main;
                main.playOnAwake = false;
                main.loop = true;
                main.useUnscaledTime = true;
                main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.05f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.075f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.88f, 0.93f, 0.98f, 0.16f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);
                main.maxParticles = 18;

                var emission = _coldBreath.emission;
                emission.enabled = false;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(6f);

                var shape = _coldBreath.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 12f;
                shape.radius = 0.015f;

                var sizeLife = _coldBreath.sizeOverLifetime;
                sizeLife.enabled = true;
                sizeLife.size = new ParticleSystem.MinMaxCurve(
                    1f,
                    new AnimationCurve(
                        new Keyframe(0f, 1f),
                        new Keyframe(1f, 2.4f)));

                var colorLife = _coldBreath.colorOverLifetime;
                colorLife.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.22f), new GradientAlphaKey(0f, 1f) });
                colorLife.color = new ParticleSystem.MinMaxGradient(g);

                var psRenderer = go.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    Material mat = GetSmokeMaterial();
                    if (mat != null) psRenderer.sharedMaterial = mat;
                    psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    psRenderer.receiveShadows = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[AvatarBodyEffects] EnsureColdBreathSystem failed: " + ex.Message);
                DestroyObj(_coldBreath); _coldBreath = null;
            }
        }

        /// <summary>
        /// Puffs at 9 per second in a 16° cone, living 1.4 to 2.2 s, growing 3.4 times and rising
        /// slightly, with at most 40 particles.
        /// </summary>
        void EnsureExhaleSystem(Transform avatarRoot, int layer)
        {
            if (_pipeExhale != null) return;
            if (avatarRoot == null) return;

            try
            {
                var go = new GameObject("CoopPipeExhale");
                go.layer = layer;
                go.transform.SetParent(avatarRoot, false);
                _pipeExhale = go.AddComponent<ParticleSystem>();

                var main = _pipeExhale.main;
                main.playOnAwake = false;
                main.loop = true;
                main.duration = 2f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.28f, 0.48f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.86f, 0.87f, 0.9f, 0.28f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.06f);
                main.maxParticles = 40;

                var emission = _pipeExhale.emission;
                emission.enabled = false;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(9f);

                var shape = _pipeExhale.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 16f;
                shape.radius = 0.02f;

                var sizeLife = _pipeExhale.sizeOverLifetime;
                sizeLife.enabled = true;
                sizeLife.size = new ParticleSystem.MinMaxCurve(
                    1f,
                    new AnimationCurve(
                        new Keyframe(0f, 1f),
                        new Keyframe(1f, 3.4f)));

                var colorLife = _pipeExhale.colorOverLifetime;
                colorLife.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.18f), new GradientAlphaKey(0f, 1f) });
                colorLife.color = new ParticleSystem.MinMaxGradient(g);

                var psRenderer = go.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    Material mat = GetSmokeMaterial();
                    if (mat != null) psRenderer.sharedMaterial = mat;
                    psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    psRenderer.receiveShadows = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[AvatarBodyEffects] EnsureExhaleSystem failed: " + ex.Message);
                DestroyObj(_pipeExhale); _pipeExhale = null;
            }
        }

        /// <summary>
        /// Box-shaped emitter roughly the size of a torso, with gravity 0.85 so drops fall. Alpha
        /// fades from 0.8 to 0, and there are at most 24 drops. The initial local position is
        /// replaced by TickWetDrips on each active call.
        /// </summary>
        void EnsureWetDripsSystem(Transform avatarRoot, int layer)
        {
            if (_wetDrips != null) return;
            if (avatarRoot == null) return;

            try
            {
                var go = new GameObject("CoopWaterDrips");
                go.layer = layer;
                go.transform.SetParent(avatarRoot, false);
                go.transform.localPosition = new Vector3(0f, 0.9f, 0f);
                _wetDrips = go.AddComponent<ParticleSystem>();

                var main = _wetDrips.main;
                main.playOnAwake = false;
                main.loop = true;
                main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.42f, 0.50f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.15f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.045f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.88f, 0.96f, 0.55f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0.85f);
                main.maxParticles = 24;

                var emission = _wetDrips.emission;
                emission.enabled = false;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

                var shape = _wetDrips.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(0.32f, 0.62f, 0.24f);

                var colorLife = _wetDrips.colorOverLifetime;
                colorLife.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
                colorLife.color = new ParticleSystem.MinMaxGradient(g);

                var psRenderer = go.GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null)
                {
                    Material mat = GetDropletMaterial();
                    if (mat != null) psRenderer.sharedMaterial = mat;
                    psRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    psRenderer.receiveShadows = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[AvatarBodyEffects] EnsureWetDripsSystem failed: " + ex.Message);
                DestroyObj(_wetDrips); _wetDrips = null;
            }
        }

        /// <summary>
        /// A Custom space makes particles already emitted move with the boat or shifting world.
        /// Switching space clears live particles first, because their stored positions belong to
        /// the old space and would jump. A null space falls back to World.
        /// </summary>
        static void UpdateSimulationSpace(ParticleSystem ps, Transform simSpace)
        {
            if (ps == null) return;
            var main = ps.main;
            if (simSpace != null)
            {
                if (main.simulationSpace != ParticleSystemSimulationSpace.Custom ||
                    main.customSimulationSpace != simSpace)
                {
                    if (ps.particleCount > 0) ps.Clear(true);
                    main.simulationSpace = ParticleSystemSimulationSpace.Custom;
                    main.customSimulationSpace = simSpace;
                }
            }
            else if (main.simulationSpace != ParticleSystemSimulationSpace.World)
            {
                if (ps.particleCount > 0) ps.Clear(true);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.customSimulationSpace = null;
            }
        }

        /// <summary>
        /// Borrows the material from the game's own pipe exhale renderer when one exists and caches
        /// it. Otherwise the fallback soft material fills the same slot. Once set, the slot is
        /// never checked again.
        /// </summary>
        static Material GetSmokeMaterial()
        {
            if (_sharedSmokeMat != null) return _sharedSmokeMat;
            try
            {
                if (PipeExhaleEffect.instance != null)
                {
                    var r = PipeExhaleEffect.instance.GetComponent<ParticleSystemRenderer>();
                    if (r != null && r.sharedMaterial != null)
                    {
                        _sharedSmokeMat = r.sharedMaterial;
                        return _sharedSmokeMat;
                    }
                }
            }
            catch { }
            return GetFallbackSoftMaterial(ref _sharedSmokeMat);
        }

        static Material GetDropletMaterial()
        {
            return GetFallbackSoftMaterial(ref _sharedDropMat);
        }

        /// <summary>
        /// Prefers Particles/Standard Unlit, then Sprites/Default, and returns null when neither
        /// shader is found, so callers keep the renderer's default material. The radial soft
        /// texture is applied.
        /// </summary>
        static Material GetFallbackSoftMaterial(ref Material slot)
        {
            if (slot != null) return slot;
            Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null) return null;
            Texture2D tex = GetSoftTexture();
            slot = new Material(shader);
            slot.mainTexture = tex;
            slot.color = Color.white;
            return slot;
        }

        /// <summary>
        /// The order of shader preference is the reverse of GetFallbackSoftMaterial. A slot already
        /// filled is returned as is, so tex matters only on the first call for that slot. With
        /// Standard Unlit, the material is set to alpha blending with no depth writes in the
        /// transparent queue 3000.
        /// </summary>
        static Material CreateUnlitParticleMaterial(ref Material slot, Texture2D tex)
        {
            if (slot != null) return slot;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit");
            if (shader == null) return null;

            slot = new Material(shader);
            slot.hideFlags = HideFlags.HideAndDontSave;
            slot.mainTexture = tex;
            slot.color = Color.white;
            if (shader.name == "Particles/Standard Unlit")
            {
                slot.SetFloat("_Mode", 2f);
                slot.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                slot.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                slot.SetInt("_ZWrite", 0);
                slot.EnableKeyword("_ALPHABLEND_ON");
                slot.renderQueue = 3000;
            }
            return slot;
        }

        /// <summary>
        /// A 64×64 white ring whose alpha peaks at a normalized radius of 0.74 and falls to 0 at
        /// 0.13 either side, shaped by smoothstep and cut off beyond 0.96. At distance 0.80, edge
        /// is 0.538 and alpha is about 0.56.
        /// </summary>
        static Texture2D GetWaveTexture()
        {
            if (_sharedWaveTex != null) return _sharedWaveTex;
            const int size = 64;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave; t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            // The center is 31.5, so dx and dy run from -1 to 1 symmetrically across pixel
            // centers.
            float c = (size - 1) * 0.5f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = 0f;
                    if (dist < 0.96f)
                    {
                        float edge = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.74f) / 0.13f);
                        alpha = edge * edge * (3f - 2f * edge);
                    }
                    px[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            t.SetPixels(px); t.Apply();
            _sharedWaveTex = t;
            return t;
        }

        /// <summary>
        /// A 32×32 bubble built from the maximum of three terms: a faint 0.16 fill inside radius
        /// 0.90 that fades over its last 0.04, a rim peaking at 0.85 alpha at radius 0.80, and a
        /// 0.95 highlight of radius 0.16. SetPixels rows run bottom to top, so the highlight at
        /// (-0.28, +0.28) sits upper left.
        /// </summary>
        static Texture2D GetBubbleTexture()
        {
            if (_sharedBubbleTex != null) return _sharedBubbleTex;
            const int size = 32;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave; t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            float c = (size - 1) * 0.5f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = 0f;
                    if (dist < 0.90f)
                    {
                        // Full 0.16 inward of radius 0.86. At distance 0.88 it is half, 0.08.
                        float ring = 0.16f * Mathf.Clamp01((0.90f - dist) / 0.04f);
                        float lrt = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.80f) / 0.07f);
                        float lt = 0.85f * lrt * lrt * (3f - 2f * lrt);
                        float dxl = dx + 0.28f, dyl = dy - 0.28f;
                        float dl = Mathf.Sqrt(dxl * dxl + dyl * dyl);
                        float hl = Mathf.Clamp01(1f - dl / 0.16f);
                        float hltx = 0.95f * hl * hl * (3f - 2f * hl);
                        alpha = Mathf.Max(ring, Mathf.Max(lt, hltx));
                    }
                    px[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            t.SetPixels(px); t.Apply();
            _sharedBubbleTex = t;
            return t;
        }

        /// <summary>
        /// A 32×32 radial falloff with alpha 1 at the center, easing by smoothstep to 0 at radius
        /// 1, so the corners are transparent.
        /// </summary>
        static Texture2D GetSoftTexture()
        {
            if (_sharedSoftTex != null) return _sharedSoftTex;
            const int size = 32;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            float c = (size - 1) * 0.5f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float dy = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - dist);
                    a = a * a * (3f - 2f * a);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px); t.Apply();
            _sharedSoftTex = t;
            return t;
        }

        /// <summary>
        /// Destroys the whole GameObject that hosts the component, since each effect lives on its
        /// own child object. Unity's null check also covers components already destroyed, and
        /// exceptions are swallowed.
        /// </summary>
        static void DestroyObj(UnityEngine.Component c)
        {
            if (c == null) return;
            try { UnityEngine.Object.Destroy(c.gameObject); } catch { }
        }
    }
}
