/*
 * Detects the local player's audible actions and sends them as PlayerSoundMsg events, then relays
 * and plays the ones received from others. Events come from NotifyLocal calls and from Tick, which
 * polls every 0.1 s for edges in the held pipe's and fishing rod's state and runs random timers
 * for sleep, yawn and hunger cues. NotifyLocal throttles repeated one-shots per kind, sending
 * looping kinds reliable and ordered and the rest unreliable. On the host, OnMessage stamps the
 * sending peer's net id onto each message and relays it to the other peers. Clients accept
 * messages only from the host, and every peer plays cues from other actors at that actor's avatar.
 */
using System;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Synthesized player action sounds (eating, pipe, fishing rod, sleep and
    /// more): the local player samples game state and emits compact PlayerSound
    /// events; the host relays them to the other peers; each receiver plays a
    /// synthesized cue at the sender's avatar (AvatarActionAudio).
    /// </summary>
    public sealed class PlayerActionSoundSync
    {
        /// <summary>
        /// Minimum gap between two sends of the same one-shot kind.
        /// </summary>
        private const float OneShotMinIntervalSec = 0.18f;
        private const float PipePollIntervalSec = 0.1f;
        /// <summary>
        /// While a loop is on, its On edge is resent this often as a keepalive, which is shorter
        /// than the receiver's 6 s watchdog.
        /// </summary>
        private const float LoopKeepaliveSec = 3.5f;

        public static PlayerActionSoundSync Instance { get; private set; }

        private readonly CoopNet _net;
        private bool _wasPipeInhaling;
        private bool _wasPipeSparking;
        private float _pipeCheckAt;
        private float _nextPipeKeepaliveAt;
        private bool _wasRodReeling;
        private bool _wasRodThrowing;
        private float _nextRodKeepaliveAt;
        /// <summary>
        /// Last send time for each PlayerSoundKind, indexed by enum value; -1 means never sent.
        /// Kinds numbered 32 or higher are never sent.
        /// </summary>
        private readonly float[] _lastSentAt = new float[32];
        private bool _wasInBed;
        private float _nextSnoreAt;
        private float _nextAwakeYawnAt;
        private float _nextHungerGrowlAt;
        private bool _pipePollWarned;
        /// <summary>
        /// Holds the most recent non-null held item and its time. These values are kept after the
        /// item is dropped, so WasRecentlyHeldLocally can still match it for a few seconds.
        /// </summary>
        private float _lastHeldItemAt = -999f;
        private ShipItem _lastHeldItem;

        /// <summary>True if the item was the local player's held item within
        /// the last maxAgeSec seconds.</summary>
        internal bool WasRecentlyHeldLocally(ShipItem item, float maxAgeSec = 5f)
        {
            return item != null && item == _lastHeldItem && Time.unscaledTime - _lastHeldItemAt <= maxAgeSec;
        }

        public PlayerActionSoundSync(CoopNet net)
        {
            _net = net;
            // The most recently constructed instance becomes the static Instance.
            Instance = this;
            ResetCooldowns();
        }

        /// <summary>Called after a local action; throttles one-shots and
        /// broadcasts the cue to the other players.</summary>
        public void NotifyLocal(PlayerSoundKind kind, byte flags = 0, byte param = 0)
        {
            if (kind == PlayerSoundKind.None) return;
            if (_net == null || CoopBehaviour.Instance?.PlayingCoop != true) return;
            int idx = (int)kind;
            // The unsigned comparison also rejects negative enum values.
            if ((uint)idx >= (uint)_lastSentAt.Length) return;
            bool loop = IsLoop(kind);
            bool force = kind == PlayerSoundKind.HammerTap && param != 0; // seated hits bypass the one-shot throttle
            float now = Time.unscaledTime;
            // Loops are never throttled, because every edge and keepalive must go out. For
            // example, Clap sends at t = 1.00, is dropped at 1.10 (0.10 < 0.18) and sends again at
            // 1.20. Because only a send updates the timestamp, dropped calls do not extend the
            // cooldown.
            if (!loop && !force && _lastSentAt[idx] >= 0f && now - _lastSentAt[idx] < OneShotMinIntervalSec) return;
            _lastSentAt[idx] = now;

            var msg = new PlayerSoundMsg
            {
                ActorNetId = _net.MyNetId,
                Kind = kind,
                Flags = flags,
                Param = param
            };
            // Loops go reliable and ordered, so an Off cannot be lost or overtake its On.
            // One-shots go unreliable.
            _net.Broadcast(msg, loop ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
        }

        public void OnMessage(PlayerSoundMsg msg, NetPeer fromPeer)
        {
            if (msg == null || _net == null) return;
            // The host replaces ActorNetId with the id it maps to the sending peer, so the actor
            // always matches the sender. Peers with no mapped id are ignored.
            if (_net.Role == Role.Host)
            {
                uint senderId = _net.PlayerNetIdForPeer(fromPeer);
                if (senderId == 0) return;
                msg.ActorNetId = senderId;
                var method = IsLoop(msg.Kind) ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable;
                _net.RelayExcept(msg, fromPeer, method);
            }
            else if (!_net.IsHostPeer(fromPeer))
            {
                // Clients drop cues that did not come through the host.
                return;
            }

            // Cues that carry this peer's own id are not played here.
            if (msg.ActorNetId != _net.MyNetId)
                CoopBehaviour.Instance?.Players?.PlayRemoteActionSound(msg);
        }

        /// <summary>Unscaled poll: edge-detects the held pipe's inhale and spark,
        /// the fishing rod's cast and reel, and the sleep, yawn and hunger cues.</summary>
        public void Tick()
        {
            try
            {
                // Outside a coop session all edge and timer state is reset, so the first poll
                // after joining starts from idle and sends fresh On edges.
                if (CoopBehaviour.Instance?.PlayingCoop != true)
                {
                    _wasPipeInhaling = false;
                    _wasPipeSparking = false;
                    _wasRodReeling = false;
                    _wasRodThrowing = false;
                    _wasInBed = false;
                    _nextPipeKeepaliveAt = 0f;
                    _nextRodKeepaliveAt = 0f;
                    _nextSnoreAt = 0f;
                    _nextAwakeYawnAt = 0f;
                    _nextHungerGrowlAt = 0f;
                    _lastHeldItem = null;
                    _lastHeldItemAt = -999f;
                    return;
                }
                float now = Time.unscaledTime;
                ShipItem heldItem = ItemSync.Instance?.LocalHeldItem;
                // The held item is recorded every frame, before the 0.1 s throttle below.
                if (heldItem != null) { _lastHeldItem = heldItem; _lastHeldItemAt = now; }
                if (now < _pipeCheckAt) return;
                _pipeCheckAt = now + PipePollIntervalSec;

                var held = heldItem as ShipItemPipe;
                if (held == null)
                {
                    if (_wasPipeInhaling)
                    {
                        _wasPipeInhaling = false;
                        _nextPipeKeepaliveAt = 0f;
                        // Dropping or swapping the pipe while inhaling sends the Off edge, so the
                        // remote loop stops.
                        NotifyLocal(PlayerSoundKind.PipeInhale, 0, 0);
                    }
                    _wasPipeSparking = false;
                }
                else
                {
                    PlayerActionAudioCatalog.CachePipeClips(held);
                    // When the pipe's state cannot be read, the previous edge state is left
                    // unchanged.
                    if (PlayerActionAudioCatalog.ReadPipeAudioState(held, out bool inhaling, out bool sparking))
                    {
                        bool wantLoop = inhaling;
                        if (!wantLoop)
                        {
                            _nextPipeKeepaliveAt = 0f;
                            if (_wasPipeInhaling)
                            {
                                _wasPipeInhaling = false;
                                NotifyLocal(PlayerSoundKind.PipeInhale, 0, 0);
                            }
                        }
                        else
                        {
                            // Sends On at the rising edge and again every LoopKeepaliveSec while
                            // inhaling continues. An inhale starting at t = 10 sends at 10, then
                            // at about 13.5, 17.0 and so on.
                            if (!_wasPipeInhaling || now >= _nextPipeKeepaliveAt)
                            {
                                _wasPipeInhaling = true;
                                _nextPipeKeepaliveAt = now + LoopKeepaliveSec;
                                NotifyLocal(PlayerSoundKind.PipeInhale, 1, 0);
                            }
                        }

                        // The spark is a one-shot sent only on its rising edge.
                        if (sparking != _wasPipeSparking)
                        {
                            _wasPipeSparking = sparking;
                            if (sparking) NotifyLocal(PlayerSoundKind.PipeSpark, 0, 0);
                        }
                    }
                }

                var rod = heldItem as ShipItemFishingRod;
                if (rod == null)
                {
                    if (_wasRodReeling)
                    {
                        _wasRodReeling = false;
                        _nextRodKeepaliveAt = 0f;
                        NotifyLocal(PlayerSoundKind.RodReel, 0, 0);
                    }
                    _wasRodThrowing = false;
                }
                else
                {
                    PlayerActionAudioCatalog.CacheRodClip(rod);
                    if (PlayerActionAudioCatalog.ReadRodAudioState(rod, out bool throwing, out bool reel))
                    {
                        // A cast is sent once, on the rising edge of throwing.
                        if (throwing && !_wasRodThrowing) NotifyLocal(PlayerSoundKind.RodCast,  0, 0);
                        _wasRodThrowing = throwing;
                        // Reeling follows the same On, keepalive and Off pattern as the pipe
                        // inhale.
                        if (!reel)
                        {
                            _nextRodKeepaliveAt = 0f;
                            if (_wasRodReeling)
                            {
                                _wasRodReeling = false;
                                NotifyLocal(PlayerSoundKind.RodReel, 0, 0);
                            }
                        }
                        else if (!_wasRodReeling || now >= _nextRodKeepaliveAt)
                        {
                            _wasRodReeling = true;
                            _nextRodKeepaliveAt = now + LoopKeepaliveSec;
                            NotifyLocal(PlayerSoundKind.RodReel, 1, 0);
                        }
                    }
                }

                // Sleep sounds: a breath on getting into bed, snores while asleep.
                bool down = CoopBehaviour.Instance?.Knockdown?.Down == true;
                bool paused = CoopBehaviour.Instance?.WorldGameplayPaused == true;
                // Being knocked down counts as neither in bed nor asleep.
                bool inBedNow = !down && GameState.inBed != null;
                // awakeIdle is true while the player is asleep, either locally or through
                // SleepSync, and the world is not paused.
                bool awakeIdle = !down && !paused
                    && (GameState.sleeping || (SleepSync.Instance?.ClientAsleep ?? false));
                if (inBedNow)
                {
                    if (!_wasInBed)
                    {
                        _wasInBed = true;
                        // Getting into bed sends a yawn (param 0) only when sleep is below 90, and
                        // schedules the first snore 6–9 s later.
                        if (PlayerNeeds.sleep < 90f) NotifyLocal(PlayerSoundKind.SleepBreath, 0, 0);
                        _nextSnoreAt = now + UnityEngine.Random.Range(6f, 9f);
                    }
                }
                else _wasInBed = false;
                if (awakeIdle)
                {
                    // While asleep, snores (param 1) repeat every 8.5–12.5 s. A zero timer is
                    // first set 6–9 s ahead instead of firing at once.
                    if (_nextSnoreAt <= 0f) _nextSnoreAt = now + UnityEngine.Random.Range(6f, 9f);
                    else if (now >= _nextSnoreAt)
                    {
                        _nextSnoreAt = now + UnityEngine.Random.Range(8.5f, 12.5f);
                        NotifyLocal(PlayerSoundKind.SleepBreath, 0, 1);
                    }
                }
                else if (!inBedNow) _nextSnoreAt = 0f;

                // Tired: occasional yawn; hungry: occasional stomach growl.
                bool awakeNow = GameState.playing && !GameState.currentlyLoading && PlayerNeeds.instance != null;
                // Yawns need the player awake, out of bed and with sleep below 12. The first comes
                // 12–24 s after that point, then one every 42–75 s, and leaving these conditions
                // resets the timer to zero.
                if (awakeNow && !down && !paused && !inBedNow && !awakeIdle && PlayerNeeds.sleep < 12f)
                {
                    if (_nextAwakeYawnAt <= 0f) _nextAwakeYawnAt = now + UnityEngine.Random.Range(12f, 24f);
                    else if (now >= _nextAwakeYawnAt)
                    {
                        _nextAwakeYawnAt = now + UnityEngine.Random.Range(42f, 75f);
                        NotifyLocal(PlayerSoundKind.SleepBreath, 0, 0);
                    }
                }
                else _nextAwakeYawnAt = 0f;

                // Growls use the same arm-then-repeat scheme when food is below 12, and unlike
                // yawns they are allowed in bed.
                if (awakeNow && !down && !paused && !awakeIdle && PlayerNeeds.food < 12f)
                {
                    if (_nextHungerGrowlAt <= 0f) _nextHungerGrowlAt = now + UnityEngine.Random.Range(10f, 20f);
                    else if (now >= _nextHungerGrowlAt)
                    {
                        _nextHungerGrowlAt = now + UnityEngine.Random.Range(35f, 65f);
                        NotifyLocal(PlayerSoundKind.StomachGrowl, 0, 0);
                    }
                }
                else _nextHungerGrowlAt = 0f;
            }
            catch (Exception e)
            {
                // Only the first failure is logged, until Clear resets the flag.
                if (!_pipePollWarned) { _pipePollWarned = true; Plugin.Logger?.LogWarning("[PlayerActionSoundSync] Tick failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Unlike the not-playing branch of Tick, this also resets the poll time, the warning flag,
        /// the throttles and PlayerSoundPatches.
        /// </summary>
        public void Clear()
        {
            _wasPipeInhaling = false;
            _wasPipeSparking = false;
            _pipeCheckAt = 0f;
            _nextPipeKeepaliveAt = 0f;
            _wasRodReeling = false;
            _wasRodThrowing = false;
            _nextRodKeepaliveAt = 0f;
            _wasInBed = false;
            _nextSnoreAt = 0f;
            _nextAwakeYawnAt = 0f;
            _nextHungerGrowlAt = 0f;
            _pipePollWarned = false;
            _lastHeldItem = null;
            _lastHeldItemAt = -999f;
            ResetCooldowns();
            PlayerSoundPatches.Reset();
        }

        private void ResetCooldowns()
        {
            for (int i = 0; i < _lastSentAt.Length; i++) _lastSentAt[i] = -1f;
        }

        /// <summary>
        /// Kinds sent as On/Off edges with keepalives rather than as one-shots.
        /// </summary>
        private static bool IsLoop(PlayerSoundKind kind)
        {
            return kind == PlayerSoundKind.EatLoop || kind == PlayerSoundKind.PipeInhale
                || kind == PlayerSoundKind.RodReel;
        }
    }
}
