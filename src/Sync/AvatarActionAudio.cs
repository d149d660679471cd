/*
 * Plays other players' action sounds at their avatar, choosing a clip, volume and pitch for each
 * PlayerSoundKind from PlayerActionAudioCatalog. Play sends each kind either to a one-shot source
 * or to HandleLoop, which keeps a single looping source running. Tick, called each frame, rescales
 * that loop's volume and stops it once the watchdog deadline set by the last start or keepalive
 * has passed. EnsureSource creates four AudioSources lazily as children of the anchor: a general
 * one-shot, a short-range one-shot, the loop and a splash source. Play, PlaySplash and Tick stop
 * the loop when time is frozen or gameplay is paused, and all public methods catch their
 * exceptions.
 */
using System;
using System.Linq;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Headless remote action synthesizer: reconstructs non-footstep player sounds
    /// at the avatar using ShipItemPipe fields and UI catalog clips.
    /// </summary>
    internal sealed class AvatarActionAudio
    {
        /// <summary>
        /// Distance band for the general one-shot and loop sources. With linear rolloff a sound is
        /// at full volume within 1 m and fades to silence at 14 m.
        /// </summary>
        private const float ActionMinDist = 1f;
        private const float ActionMaxDist = 14f;
        // Tiny mouth cues: keep them close to the body so they don't carry
        // across the deck.
        private const float CloseMinDist = 0.5f;
        private const float CloseMaxDist = 4.5f;
        /// <summary>
        /// Wider band for the splash source, which also carries the rigging-climb step when param
        /// is nonzero.
        /// </summary>
        private const float SplashMinDist = 2f;
        private const float SplashMaxDist = 24f;
        // Safety net if an Off edge packet is lost: a looping action whose
        // sender went silent for this long is cut.
        private const float LoopWatchdogSec = 6f;

        /// <summary>
        /// Each source stays null until its first use and is then reused for every later cue of its
        /// group.
        /// </summary>
        private AudioSource _oneShot;
        private AudioSource _closeOneShot;
        private AudioSource _loop;
        private AudioSource _splash;
        /// <summary>
        /// Deadline in unscaled time. Each loop start or keepalive moves it LoopWatchdogSec ahead,
        /// and Tick stops the loop once Time.unscaledTime reaches it.
        /// </summary>
        private float _loopUntil;
        /// <summary>
        /// Records which looping kind currently owns _loop, so an Off for a different kind leaves
        /// it running. None means no kind has claimed the loop.
        /// </summary>
        private PlayerSoundKind _loopKind = PlayerSoundKind.None;

        /// <summary>
        /// Handles one received action cue. Bit 0 of flags is the on/off edge for looping kinds,
        /// and param selects a variant for some kinds. A nonzero actorNetId lets the method take
        /// clips from the item that player holds when the catalog has not cached them yet.
        /// </summary>
        public void Play(Transform anchor, PlayerSoundKind kind, byte flags, byte param, uint actorNetId = 0)
        {
            if (anchor == null) return;
            try
            {
                // A frozen or paused world plays nothing and also cuts any running loop, so the
                // loop does not carry on through the pause.
                if (Time.timeScale <= 0f || CoopBehaviour.Instance?.WorldGameplayPaused == true)
                {
                    StopLoop();
                    return;
                }
                // m is the crew volume multiplier applied to every base volume below; for example
                // m = 0.5 makes the Drink cue 0.25. At 0.001 or lower the cue is dropped and the
                // loop stopped.
                float m = PlayerActionAudioCatalog.CrewVolume;
                if (m <= 0.001f)
                {
                    StopLoop();
                    return;
                }

                switch (kind)
                {
                    case PlayerSoundKind.Drink:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.DrinkClip, 0.5f * m, UnityEngine.Random.Range(0.95f, 1.05f));
                        break;

                    case PlayerSoundKind.EatLoop:
                    case PlayerSoundKind.PipeInhale:
                        // Eating and pipe inhaling share the single loop source, so starting one
                        // swaps out the other's clip.
                        HandleLoop(anchor, kind, (flags & 1) != 0, m, actorNetId);
                        break;

                    case PlayerSoundKind.PipeSpark:
                        // When no spark clip is cached, the clip is taken from the pipe the sender
                        // holds, found by net id. If neither exists, PlayOneShot ignores the null
                        // clip.
                        if (PlayerActionAudioCatalog.PipeSparkClip == null && actorNetId != 0)
                        {
                            var pipe = ItemSync.Instance?.HeldItemOf(actorNetId) as ShipItemPipe;
                            if (pipe != null) PlayerActionAudioCatalog.CachePipeClips(pipe);
                        }
                        PlayOneShot(anchor, PlayerActionAudioCatalog.PipeSparkClip, 0.4f * m, 1f);
                        break;

                    case PlayerSoundKind.PipeExhale:
                        // param is read as a percentage: 50 gives 0.5, while 0 is raised to 0.25
                        // and anything above 70 is capped at 0.7, before multiplying by m.
                        PlayOneShot(anchor, PlayerActionAudioCatalog.ExhaleClip,
                            Mathf.Clamp(param / 100f, 0.25f, 0.7f) * m, 1f);
                        break;

                    case PlayerSoundKind.CheersClink:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.ClinkClip, 0.65f * m,
                            UnityEngine.Random.Range(0.96f, 1.04f));
                        break;

                    case PlayerSoundKind.Clap:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.ClapClip, 0.5f * m,
                            UnityEngine.Random.Range(0.94f, 1.06f));
                        break;

                    case PlayerSoundKind.AxeSwing:
                        // Raise-and-stroke whoosh: more body than the sword's thin
                        // blade whip, no heavy impact attack.
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.OpenChest),
                            0.52f * m, 0.70f);
                        break;

                    case PlayerSoundKind.AxeBreak:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.SwordConnect),
                            0.65f * m, 0.32f);
                        break;

                    case PlayerSoundKind.KnifeCut:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.SwordSwing),
                            0.42f * m, 1.45f);
                        break;

                    case PlayerSoundKind.LightSpark:
                        // param picks the variant. 0 plays SwordMiss; 2 plays the pipe spark clip
                        // at pitch 0.9; any other value plays it at 1.45. Both spark variants fall
                        // back to a UI clip when no pipe clip is cached.
                        if (param == 0) PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.SwordMiss), 0.28f * m, 1.10f);
                        else if (param == 2) PlayOneShot(anchor,
                            PlayerActionAudioCatalog.PipeSparkClip ?? PlayerActionAudioCatalog.UiClip(UISounds.SwordFlip),
                            0.45f * m, 0.9f);
                        else PlayOneShot(anchor,
                            PlayerActionAudioCatalog.PipeSparkClip ?? PlayerActionAudioCatalog.UiClip(UISounds.SwordConnect),
                            0.42f * m, 1.45f);
                        break;

                    case PlayerSoundKind.ParchmentOpen:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.ParchmentOpenClip, 0.35f * m, 1f);
                        break;

                    case PlayerSoundKind.ParchmentClose:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.ParchmentCloseClip, 0.35f * m, 1f);
                        break;

                    case PlayerSoundKind.ParchmentRustle:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.ParchmentRustleClip, 0.35f * m, 1f);
                        break;

                    case PlayerSoundKind.ChartWrite:
                        // Uses the Writing UI clip first, and the catalog's WritingClip when that
                        // lookup returns null.
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.Writing) ?? PlayerActionAudioCatalog.WritingClip,
                            0.42f * m, UnityEngine.Random.Range(0.93f, 1.07f));
                        break;

                    case PlayerSoundKind.RodCast:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.SwordSwing),
                            0.45f * m, 0.78f);
                        break;

                    case PlayerSoundKind.RodReel:
                        // Rod reeling takes the same loop path, with a base volume of 0.38 instead
                        // of 0.45, both here and in Tick.
                        HandleLoop(anchor, kind, (flags & 1) != 0, m, actorNetId);
                        break;

                    case PlayerSoundKind.GearGrab:
                        // param 1 plays louder and lower (0.45 at pitch 0.66); any other value
                        // plays 0.38 at pitch 0.85.
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.OpenChest),
                            (param == 1 ? 0.45f : 0.38f) * m, param == 1 ? 0.66f : 0.85f);
                        break;

                    case PlayerSoundKind.Elixir:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.DrinkClip, 0.55f * m, 1.12f);
                        break;

                    case PlayerSoundKind.Pour:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.PourClip, 0.4f * m, 1f);
                        break;

                    case PlayerSoundKind.BroomSweep:
                        // Skipped when the catalog reports this player's broom as already audible,
                        // so the sweep is not heard twice. The Planting UI clip is used when no
                        // broom clip is cached.
                        if (!PlayerActionAudioCatalog.IsRemoteBroomAlreadyAudible(actorNetId))
                            PlayOneShot(anchor,
                                PlayerActionAudioCatalog.BroomClip ?? PlayerActionAudioCatalog.UiClip(UISounds.Planting),
                                0.4f * m, UnityEngine.Random.Range(0.94f, 1.06f));
                        break;

                    case PlayerSoundKind.SleepBreath:
                        // param 0 plays a yawn at 0.25; any other value plays a snore at the
                        // quieter 0.18.
                        PlayOneShot(anchor,
                            param == 0 ? PlayerActionAudioCatalog.YawnClip : PlayerActionAudioCatalog.SnoreClip,
                            (param == 0 ? 0.25f : 0.18f) * m, 1f);
                        break;

                    case PlayerSoundKind.OarRow:
                        // Takes the oar clip from the sender's held oar in the same way as the
                        // pipe spark. If that also fails, a StepSounds action clip is used.
                        if (PlayerActionAudioCatalog.OarClip == null && actorNetId != 0)
                        {
                            var oar = ItemSync.Instance?.HeldItemOf(actorNetId) as ShipItemOar;
                            if (oar != null) PlayerActionAudioCatalog.CacheOarClip(oar);
                        }
                        var oarClip = PlayerActionAudioCatalog.OarClip ?? StepSounds.PickClipForAction(true);
                        PlayOneShot(anchor, oarClip, 0.36f * m,
                            UnityEngine.Random.Range(0.92f, 1.06f));
                        break;

                    case PlayerSoundKind.HammerTap:
                        // param 0 plays OpenChest at 0.55. Nonzero values play SwordConnect at
                        // 0.62, with pitch 0.60 for param 1 and 0.70 otherwise.
                        if (param == 0) PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.OpenChest),
                            0.55f * m, 0.70f);
                        else PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.SwordConnect),
                            0.62f * m, param == 1 ? 0.60f : 0.70f);
                        break;

                    case PlayerSoundKind.OakumCaulk:
                        PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.Planting),
                            0.58f * m, UnityEngine.Random.Range(0.95f, 1.05f));
                        break;

                    case PlayerSoundKind.RiggingClimb:
                    {
                        // The step clip is chosen with param == 1, so the two branches below may
                        // receive different clips.
                        var stepClip = StepSounds.PickClipForAction(param == 1);
                        // param 0 layers Planting and the step clip on the general source. Any
                        // other value layers OpenChest there and plays the step on the splash
                        // source at pitch 0.92.
                        if (param == 0)
                        {
                            PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.Planting),
                                0.34f * m, 0.86f);
                            if (stepClip != null) PlayOneShot(anchor, stepClip, 0.30f * m, 0.86f);
                        }
                        else
                        {
                            PlayOneShot(anchor, PlayerActionAudioCatalog.UiClip(UISounds.OpenChest),
                                0.30f * m, 0.62f);
                            if (stepClip != null)
                            {
                                // EnsureSource applies distances only when it creates a source, so
                                // whichever of this call and PlaySplash runs first fixes the
                                // splash range. Both pass 2 and 24. The 0.92 pitch set here stays
                                // until PlaySplash sets its own.
                                _splash = EnsureSource(_splash, anchor, "CoopAvatarSplash", false, 2f, SplashMaxDist);
                                if (_splash != null && _splash.isActiveAndEnabled)
                                {
                                    _splash.pitch = 0.92f;
                                    _splash.PlayOneShot(stepClip, 0.38f * m);
                                }
                            }
                        }
                        break;
                    }

                    case PlayerSoundKind.StomachGrowl:
                        // Uses the short-range source, so the growl fades out within CloseMaxDist
                        // instead of ActionMaxDist.
                        PlayCloseOneShot(anchor, PlayerActionAudioCatalog.StomachGrowlClip, 0.24f * m,
                            UnityEngine.Random.Range(0.95f, 1.05f));
                        break;

                    case PlayerSoundKind.ItemCatch:
                        // param 1 is a louder, lower catch (0.62, pitch 0.76–0.84). Other values
                        // are quieter and higher (0.48, pitch 1.02–1.12).
                        PlayOneShot(anchor, PlayerActionAudioCatalog.CatchClip,
                            (param == 1 ? 0.62f : 0.48f) * m,
                            param == 1 ? UnityEngine.Random.Range(0.76f, 0.84f) : UnityEngine.Random.Range(1.02f, 1.12f));
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged and nothing is rethrown, so one failed cue does not
                // interrupt the caller.
                Plugin.Logger?.LogWarning("[PlayerActionAudio] Play failed: " + e.Message);
            }
        }

        /// <summary>
        /// Plays a water splash at the avatar, scaled by intensity clamped to the range 0 to 1.
        /// </summary>
        public void PlaySplash(Transform avatarRoot, float intensity)
        {
            if (avatarRoot == null) return;
            try
            {
                if (Time.timeScale <= 0f || CoopBehaviour.Instance?.WorldGameplayPaused == true)
                {
                    StopLoop();
                    return;
                }
                float m = PlayerActionAudioCatalog.CrewVolume;
                float s = Mathf.Clamp01(intensity);
                // Returns without sound when either the crew volume or the clamped intensity is
                // effectively zero.
                if (m <= 0.001f || s <= 0.001f) return;
                var clip = PlayerActionAudioCatalog.SplashClip;
                if (clip == null) return;
                _splash = EnsureSource(_splash, avatarRoot, "CoopAvatarSplash", false, SplashMinDist, SplashMaxDist);
                if (_splash == null || !_splash.isActiveAndEnabled) return;
                // Stronger splashes sound lower and louder. s = 0.5 gives pitch 1.0 and volume
                // 0.325 * m; s = 1 gives pitch 0.85 and volume 0.65 * m.
                _splash.pitch = Mathf.Lerp(1.15f, 0.85f, s);
                _splash.PlayOneShot(clip, s * 0.65f * m);
            }
            catch (Exception e)
            {
                Plugin.Logger?.LogWarning("[PlayerActionAudio] PlaySplash failed: " + e.Message);
            }
        }

        /// <summary>Per-frame: keep a looping action's volume in step and cut it
        /// once its watchdog expires (stopped sender or missed Off).</summary>
        public void Tick(Transform avatarRoot)
        {
            try
            {
                // Nothing to do unless the loop source exists and is playing.
                if (_loop == null || !_loop.isPlaying) return;
                if (Time.timeScale <= 0f || CoopBehaviour.Instance?.WorldGameplayPaused == true)
                {
                    StopLoop();
                    return;
                }
                float m = PlayerActionAudioCatalog.CrewVolume;
                // The loop ends when crew volume reaches zero or no start or keepalive has arrived
                // for LoopWatchdogSec. Otherwise its volume follows the current crew volume; for
                // example RodReel at m = 0.8 becomes 0.304.
                if (m <= 0.001f || Time.unscaledTime >= _loopUntil) StopLoop();
                else
                {
                    float baseVol = _loopKind == PlayerSoundKind.RodReel ? 0.38f : 0.45f;
                    _loop.volume = baseVol * m;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops the loop and every one-shot source that is playing. The source objects remain and
        /// are reused by later cues.
        /// </summary>
        public void StopAll()
        {
            try
            {
                StopLoop();
                if (_oneShot != null && _oneShot.isPlaying) _oneShot.Stop();
                if (_closeOneShot != null && _closeOneShot.isPlaying) _closeOneShot.Stop();
                if (_splash != null && _splash.isPlaying) _splash.Stop();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts, refreshes or ends the shared loop. A repeated start for the running kind only
        /// refreshes clip, volume and the watchdog deadline.
        /// </summary>
        private void HandleLoop(Transform anchor, PlayerSoundKind kind, bool start, float master, uint actorNetId)
        {
            if (!start)
            {
                // An Off stops the loop only when it belongs to the same kind or to no kind, so an
                // eating Off does not cut a pipe inhale.
                if (_loopKind == kind || _loopKind == PlayerSoundKind.None) StopLoop();
                return;
            }

            // Takes the pipe or rod clip from the sender's held item the first time it is needed,
            // as Play does for one-shots.
            if (kind == PlayerSoundKind.PipeInhale && PlayerActionAudioCatalog.PipeInhaleClip == null && actorNetId != 0)
            {
                var pipe = ItemSync.Instance?.HeldItemOf(actorNetId) as ShipItemPipe;
                if (pipe != null) PlayerActionAudioCatalog.CachePipeClips(pipe);
            }
            if (kind == PlayerSoundKind.RodReel && PlayerActionAudioCatalog.RodReelClip == null && actorNetId != 0)
            {
                var rod = ItemSync.Instance?.HeldItemOf(actorNetId) as ShipItemFishingRod;
                if (rod != null) PlayerActionAudioCatalog.CacheRodClip(rod);
            }

            AudioClip clip = kind == PlayerSoundKind.RodReel
                ? PlayerActionAudioCatalog.RodReelClip
                : kind == PlayerSoundKind.PipeInhale ? PlayerActionAudioCatalog.PipeInhaleClip
                : PlayerActionAudioCatalog.EatClip;
            // With no clip, no loop starts, and a running loop of another kind keeps playing.
            if (clip == null) return;

            _loop = EnsureSource(_loop, anchor, "CoopAvatarActionLoop", true, ActionMinDist, ActionMaxDist);
            if (_loop == null) return;
            // The clip is reassigned only when the kind's clip differs from the current one.
            if (_loop.clip != clip) _loop.clip = clip;
            _loop.loop = true;
            _loop.pitch = 1f;
            _loop.volume = (kind == PlayerSoundKind.RodReel ? 0.38f : 0.45f) * master;
            // Each start or keepalive moves the deadline 6 s ahead. Senders resend every 3.5 s
            // while a loop runs, so one lost keepalive does not cut it.
            _loopUntil = Time.unscaledTime + LoopWatchdogSec;
            _loopKind = kind;
            // Play is called only when the source is idle and enabled, so repeated keepalives
            // extend the deadline without restarting the sound.
            if (!_loop.isPlaying && _loop.isActiveAndEnabled) _loop.Play();
        }

        /// <summary>
        /// Sends the cue to the general source. A missing clip or near-zero volume returns before
        /// the source is created.
        /// </summary>
        private void PlayOneShot(Transform anchor, AudioClip clip, float volume, float pitch)
        {
            if (clip == null || volume <= 0.001f) return;
            _oneShot = EnsureSource(_oneShot, anchor, "CoopAvatarActionOneShot", false, ActionMinDist, ActionMaxDist);
            if (_oneShot == null || !_oneShot.isActiveAndEnabled) return;
            _oneShot.pitch = pitch;
            _oneShot.PlayOneShot(clip, volume);
        }

        /// <summary>For tiny mouth cues (stomach growl): closer range than the
        /// general action source so the mouth isn't heard from across the deck.</summary>
        private void PlayCloseOneShot(Transform anchor, AudioClip clip, float volume, float pitch)
        {
            if (clip == null || volume <= 0.001f) return;
            _closeOneShot = EnsureSource(_closeOneShot, anchor, "CoopAvatarCloseOneShot", false, CloseMinDist, CloseMaxDist);
            if (_closeOneShot == null || !_closeOneShot.isActiveAndEnabled) return;
            _closeOneShot.pitch = pitch;
            _closeOneShot.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Clears _loopKind even when nothing was playing, so the next Off of any kind is accepted.
        /// </summary>
        private void StopLoop()
        {
            if (_loop != null && _loop.isPlaying) _loop.Stop();
            _loopKind = PlayerSoundKind.None;
        }

        /// <summary>
        /// Creates a fully 3D (spatialBlend 1), linear-rolloff AudioSource with no Doppler on a new
        /// child of parent, or moves an existing source under parent and recentres it. The loop
        /// flag and distances are set only at creation.
        /// </summary>
        private static AudioSource EnsureSource(AudioSource existing, Transform parent, string name,
            bool loop, float minDist, float maxDist)
        {
            if (existing == null)
            {
                var go = new GameObject(name);
                // With worldPositionStays false, the new object keeps local position zero, which
                // puts it at the parent's origin.
                go.transform.SetParent(parent, false);
                existing = go.AddComponent<AudioSource>();
                existing.playOnAwake = false;
                existing.loop = loop;
                existing.spatialBlend = 1f;
                existing.rolloffMode = AudioRolloffMode.Linear;
                existing.minDistance = minDist;
                existing.maxDistance = maxDist;
                existing.dopplerLevel = 0f;
                existing.volume = 1f;
            }
            else if (existing.transform.parent != parent)
            {
                existing.transform.SetParent(parent, false);
                existing.transform.localPosition = Vector3.zero;
            }
            // Copies the mixer group of the step sound template once that template exists. Sources
            // created earlier pick it up on a later call.
            if (existing.outputAudioMixerGroup == null && StepSounds.StepTemplate != null)
                existing.outputAudioMixerGroup = StepSounds.StepTemplate.outputAudioMixerGroup;
            return existing;
        }

    }
}
