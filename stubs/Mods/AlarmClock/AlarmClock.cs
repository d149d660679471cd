// Stand-in for the Alarm Clock mod (a BepInEx plug-in): an alarm on each chronometer
// (ShipItemClock). Its record (AlarmStore, by the clock's instance id and prefab index) holds the
// alarm's minute of the day, whether it is on, and when it is next due, in game minutes since day 0
// (GameState.day and the sun's time of day). A notch of the scroll wheel over the chronometer
// (HandleScroll) sets the alarm a minute later; the use button (OnAltActivate) silences a ringing
// alarm, or else turns the alarm on or off. An alarm that is on rings when the game's clock reaches
// its minute (AlarmScheduler), until it is silenced.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace AlarmClock
{
    [BepInPlugin("com.authorone.sailwind.alarmclock", "Alarm Clock", "1.0.0")]
    public class AlarmClockPlugin : BaseUnityPlugin
    {
        /// <summary>The alarms of this game's chronometers.</summary>
        public static AlarmStore Store { get; } = new AlarmStore();

        private void Update()
        {
            // Every chronometer in the world gets its alarm.
            foreach (ShipItemClock clock in FindObjectsOfType<ShipItemClock>())
                if (clock.GetComponent<ChronometerAlarm>() == null) clock.gameObject.AddComponent<ChronometerAlarm>();
            AlarmScheduler.RingDue(Store);
        }
    }

    /// <summary>One chronometer's alarm.</summary>
    public class AlarmRecord
    {
        public int InstanceId;
        public int PrefabIndex;
        /// <summary>The minute of the day it rings at, 0 to 1439.</summary>
        public int Minute;
        public bool Enabled;
        /// <summary>When it rings next, in game minutes since day 0.</summary>
        public double NextDue;
    }

    public class AlarmStore
    {
        private readonly Dictionary<(int, int), AlarmRecord> _records = new Dictionary<(int, int), AlarmRecord>();

        public IEnumerable<AlarmRecord> Records => _records.Values;

        public bool TryGet(int instanceId, int prefabIndex, out AlarmRecord record)
            => _records.TryGetValue((instanceId, prefabIndex), out record);

        /// <summary>The clock's alarm; a new one is off and set to the minute it is now.</summary>
        public AlarmRecord GetOrCreate(int instanceId, int prefabIndex)
        {
            if (TryGet(instanceId, prefabIndex, out AlarmRecord record)) return record;
            record = new AlarmRecord { InstanceId = instanceId, PrefabIndex = prefabIndex };
            if (AlarmScheduler.TryNow(out double now)) record.Minute = (int)(now % AlarmTime.MinutesPerDay);
            _records[(instanceId, prefabIndex)] = record;
            return record;
        }
    }

    public static class AlarmTime
    {
        public const int MinutesPerDay = 24 * 60;

        /// <summary>The first time after <paramref name="now"/> that the clock shows <paramref name="minute"/>.</summary>
        public static double NextOccurrenceAfter(int minute, double now)
        {
            double due = System.Math.Floor(now / MinutesPerDay) * MinutesPerDay + minute;
            return due > now ? due : due + MinutesPerDay;
        }
    }

    public static class AlarmScheduler
    {
        /// <summary>The game's time in minutes since day 0; false while no world is played.</summary>
        public static bool TryNow(out double now)
        {
            now = 0d;
            if (!GameState.playing || Sun.sun == null) return false;
            now = GameState.day * (double)AlarmTime.MinutesPerDay + Sun.sun.localTime * 60d;
            return true;
        }

        /// <summary>Rings each alarm that is on and due, and sets it for the next day.</summary>
        internal static void RingDue(AlarmStore store)
        {
            if (!TryNow(out double now)) return;
            foreach (AlarmRecord record in store.Records)
            {
                if (!record.Enabled || record.NextDue > now) continue;
                record.NextDue = AlarmTime.NextOccurrenceAfter(record.Minute, now);
                foreach (ChronometerAlarm alarm in Object.FindObjectsOfType<ChronometerAlarm>())
                {
                    SaveablePrefab saveable = alarm.GetComponent<SaveablePrefab>();
                    if (saveable != null && saveable.instanceId == record.InstanceId && saveable.prefabIndex == record.PrefabIndex)
                        alarm.Ringer.StartRinging();
                }
            }
        }
    }

    /// <summary>The alarm on a chronometer: set with the scroll wheel, turned on, off or silent with the use button.</summary>
    public class ChronometerAlarm : MonoBehaviour
    {
        public AlarmRinger Ringer { get; private set; }

        private void Awake() => Ringer = gameObject.AddComponent<AlarmRinger>();

        /// <summary>One notch of the wheel: the alarm a minute later.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleScroll()
        {
            AlarmRecord record = Record();
            if (record == null) return;
            record.Minute = (record.Minute + 1) % AlarmTime.MinutesPerDay;
            if (record.Enabled && AlarmScheduler.TryNow(out double now)) record.NextDue = AlarmTime.NextOccurrenceAfter(record.Minute, now);
        }

        /// <summary>Silences the ringing alarm, or else turns the alarm on or off; false when there is no alarm to handle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnAltActivate()
        {
            if (Ringer.IsRinging)
            {
                Ringer.StopRinging();
                return true;
            }
            AlarmRecord record = Record();
            if (record == null || !AlarmScheduler.TryNow(out double now)) return false;
            record.Enabled = !record.Enabled;
            if (record.Enabled) record.NextDue = AlarmTime.NextOccurrenceAfter(record.Minute, now);
            return true;
        }

        private AlarmRecord Record()
        {
            SaveablePrefab saveable = GetComponent<SaveablePrefab>();
            return saveable == null ? null : AlarmClockPlugin.Store.GetOrCreate(saveable.instanceId, saveable.prefabIndex);
        }
    }

    /// <summary>The chronometer's bell: a looping "alarm ring" until silenced.</summary>
    public class AlarmRinger : MonoBehaviour
    {
        private AudioSource _bell;

        public bool IsRinging => _bell != null && _bell.isPlaying;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRinging()
        {
            if (_bell == null)
            {
                _bell = gameObject.AddComponent<AudioSource>();
                _bell.clip = AudioClip.Create("alarm ring", 48000, 1, 48000, false);
                _bell.loop = true;
            }
            _bell.Play();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopRinging()
        {
            if (_bell != null) _bell.Stop();
        }
    }
}
