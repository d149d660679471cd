using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The shared sleep. In a session the host's clock rules the time of day: the host sends its
    /// time of day, day and day's pace (EnvStateMsg) twice a second, and a guest's sun keeps to
    /// them, so a guest's own sleep does not speed its day up. The host's sleep is the shared one
    /// (its cycle goes out in SleepStateMsg): once the fade to black is over, the day goes
    /// <see cref="SharedSleepTiming.Warp"/> times its waking pace for everyone (less where the
    /// host's frames are too slow to reach it), in place of the game's own sleep pace. A sleeping guest's needs clock stops while the host's clock makes no
    /// progress, and a guest that hears nothing of the host's clock for the timeout wakes up.
    /// </summary>
    internal sealed class SleepSync
    {
        private const float ClockSendSeconds = 0.5f;

        internal static SleepSync Instance { get; private set; }

        private readonly CoopNet _net;
        private readonly SharedSleepTiming _timing = new SharedSleepTiming();
        private float _nextClockSend;
        /// <summary>Host: the last cycle handed out; the first is 1.</summary>
        private uint _lastCycle;
        /// <summary>Host: the day's pace while the host was last awake.</summary>
        private float _awakeTimescale = 1f;
        /// <summary>Host: the seconds the sped-up sleep has moved the world on, and the seconds it took.</summary>
        private float _warpSimulated, _warpReal;
        /// <summary>Sun.timescale as set here (NaN while the game's own pace stands), and the game's own pace.</summary>
        private float _appliedTimescale = float.NaN, _gameTimescale;
        /// <summary>Guest: the host's clock as last received.</summary>
        private bool _hasHostClock;
        private float _hostHour = float.NaN, _hostTimescale, _hostClockAt;
        /// <summary>Guest asleep: the host's clock has stalled, so the needs clock stops.</summary>
        private bool _clockStopped;
        /// <summary>An alarm woke the player; the wake waits for the fade to be over.</summary>
        private bool _wakeAsked;

        internal SleepSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        /// <summary>The shared sleep under way (the host's cycle), or 0 while the host is awake.</summary>
        internal uint SharedSleepCycle { get; private set; }

        /// <summary>The local player lies asleep in a bed in a session, its sleep kept to the shared clock.</summary>
        internal bool HoldsBed { get; private set; }

        /// <summary>The local guest is asleep.</summary>
        internal bool ClientAsleep => HoldsBed && _net.Role == Role.Client;

        /// <summary>
        /// The seconds the needs clock moves on this frame, in place of Time.deltaTime: the game's
        /// own out of a session, none while the shared world is paused or a sleeping guest's host
        /// clock has stalled.
        /// </summary>
        internal static float NeedsDeltaTime()
        {
            SleepSync sleep = Instance;
            CoopBehaviour coop = CoopBehaviour.Instance;
            if (sleep == null || coop == null || !coop.PlayingCoop) return Time.deltaTime;
            return coop.WorldGameplayPaused || sleep._clockStopped ? 0f : Time.deltaTime;
        }

        /// <summary>
        /// An alarm clock rang. A ring here wakes the local player; a guest's ring (fromRemote, on
        /// the host) ends the shared sleep only if its cycle is still the one under way.
        /// </summary>
        internal void WakeFromClockAlarm(uint cycle, bool fromRemote)
        {
            if (fromRemote && (_net.Role != Role.Host || cycle == 0 || cycle != SharedSleepCycle)) return;
            if (HoldsBed) _wakeAsked = true;
        }

        /// <summary>Once a frame, after the poll.</summary>
        internal void Tick()
        {
            CoopBehaviour coop = CoopBehaviour.Instance;
            if (coop == null || !coop.PlayingCoop)
            {
                Clear();
                return;
            }
            bool asleep = GameState.sleeping && GameState.inBed != null;
            if (asleep != HoldsBed) Turn(asleep);
            if (HoldsBed) _timing.Advance(Time.unscaledDeltaTime, coop.WorldGameplayPaused);
            if (_net.Role == Role.Host) TickHost();
            else TickGuest();
            if (_wakeAsked && HoldsBed && _timing.WakeDelayElapsed)
            {
                _wakeAsked = false;
                WakeLocal();
            }
        }

        /// <summary>Guest: the host's clock.</summary>
        internal void ReceiveClock(EnvStateMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Client || !_net.IsHostPeer(peer)) return;
            _hasHostClock = true;
            _hostHour = msg.LocalTime;
            _hostTimescale = msg.Timescale;
            _hostClockAt = Time.unscaledTime;
            if (Sun.sun != null) Sun.sun.localTime = msg.LocalTime;
            GameState.day = msg.Day;
        }

        /// <summary>Guest: the host's sleep cycle.</summary>
        internal void ReceiveCycle(SleepStateMsg msg, NetPeer peer)
        {
            if (_net.Role == Role.Client && _net.IsHostPeer(peer)) SharedSleepCycle = msg.Cycle;
        }

        /// <summary>Out of a session: the game's own pace of the day comes back.</summary>
        internal void Clear()
        {
            if (!float.IsNaN(_appliedTimescale)) Sun.timescale = _gameTimescale;
            _appliedTimescale = float.NaN;
            HoldsBed = false;
            SharedSleepCycle = 0;
            _hasHostClock = false;
            _hostHour = float.NaN;
            _clockStopped = false;
            _wakeAsked = false;
            _nextClockSend = 0f;
        }

        /// <summary>The local player fell asleep or woke; the game has just set its own pace for it.</summary>
        private void Turn(bool asleep)
        {
            HoldsBed = asleep;
            _clockStopped = false;
            _wakeAsked = false;
            if (!float.IsNaN(_appliedTimescale)) _gameTimescale = Sun.timescale;
            if (asleep)
            {
                _timing.Reset();
                _warpSimulated = _warpReal = 0f;
            }
            if (_net.Role != Role.Host) return;
            SharedSleepCycle = asleep ? ++_lastCycle : 0;
            // Awake, the host's day goes at the game's own pace again.
            if (!asleep) _appliedTimescale = float.NaN;
            _nextClockSend = 0f;
        }

        private void TickHost()
        {
            // The fade to black goes at the waking pace, the rest of the sleep up to Warp times as fast.
            if (HoldsBed)
                SetTimescale(_timing.Age >= SharedSleepTiming.FadeInSeconds ? _awakeTimescale * WarpReached() : _awakeTimescale);
            else
                _awakeTimescale = Sun.timescale;
            if (Time.unscaledTime < _nextClockSend || Sun.sun == null) return;
            _nextClockSend = Time.unscaledTime + ClockSendSeconds;
            _net.Broadcast(new EnvStateMsg
            {
                Tick = _net.Clock.ServerTick,
                LocalTime = Sun.sun.localTime,
                Timescale = Sun.timescale,
                Day = GameState.day,
            }, DeliveryMethod.Sequenced);
            _net.Broadcast(new SleepStateMsg { Cycle = SharedSleepCycle }, DeliveryMethod.Sequenced);
        }

        /// <summary>
        /// The sleep's speed-up: Warp, capped at the rate reached. A frame moves the world on by no
        /// more than the frame budget, so slow frames (over 0.04 s at a 0.02 s fixed step) reach less.
        /// </summary>
        private float WarpReached()
        {
            float frame = Time.deltaTime;
            _warpSimulated += Mathf.Min(frame * SharedSleepTiming.Warp,
                SharedSleepTiming.FrameBudget(Time.fixedDeltaTime, Time.maximumDeltaTime));
            _warpReal += frame;
            return SharedSleepTiming.EffectiveScale(SharedSleepTiming.Warp, _warpSimulated, _warpReal);
        }

        private void TickGuest()
        {
            if (_hasHostClock) SetTimescale(_hostTimescale);
            if (!HoldsBed) return;
            _clockStopped = _timing.ObserveHostClock(Time.unscaledDeltaTime, _hostHour);
            float silent = _hasHostClock ? Time.unscaledTime - _hostClockAt : float.PositiveInfinity;
            if (!_timing.LostHostClock(silent)) return;
            CoopBehaviour.Notice("The host's clock was lost, so you woke up.");
            WakeLocal();
        }

        private void SetTimescale(float value)
        {
            if (float.IsNaN(_appliedTimescale)) _gameTimescale = Sun.timescale;
            Sun.timescale = _appliedTimescale = value;
        }

        /// <summary>The local player wakes and gets up, as the game wakes a rested sleeper.</summary>
        private static void WakeLocal()
        {
            GameObject bed = GameState.inBed;
            Bed sleepingIn = bed != null ? bed.GetComponent<Bed>() : null;
            if (sleepingIn != null) sleepingIn.WakeUp();
        }
    }
}
