// Stand-in for the Unity engine: Microphone. Its one device ("Stand-in microphone") exists while
// the GameHost has named a WAV file for it, and records that file in real time, mono, at the rate
// asked for, into the clip that Start returns; after the file's end it records silence.
namespace UnityEngine
{
    public static class Microphone
    {
        internal const string DeviceName = "Stand-in microphone";

        // The device's sound: the WAV file, mono at its own rate; null when there is no device.
        private static float[] _file;
        private static int _fileRate;

        // The recording: its clip (null when not recording), when it started, the frames written
        // since, and the file at the clip's rate, which starts at frame _soundStart.
        private static AudioClip _clip;
        private static bool _loop;
        private static double _startedAt;
        private static long _written;
        private static float[] _sound;
        private static long _soundStart;

        public static string[] devices => _file != null ? new[] { DeviceName } : new string[0];

        /// <summary>
        /// Starts recording into a new mono clip of <paramref name="lengthSec"/> seconds at
        /// <paramref name="frequency"/> Hz, which the recording fills from its start again when it
        /// loops, or which ends the recording when full if not. Null when the device is missing.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Exists(deviceName))
            {
                Debug.LogError("Starting Microphone failed: no device \"" + deviceName + "\"");
                return null;
            }
            if (lengthSec <= 0 || lengthSec > 3600 || frequency <= 0)
            {
                Debug.LogError("Microphone.Start: length " + lengthSec + " s at " + frequency + " Hz is out of range");
                return null;
            }
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _loop = loop;
            _startedAt = AudioEngine.Now;
            _written = 0;
            _sound = AudioWav.Resample(_file, _fileRate, frequency);
            _soundStart = 0;
            return _clip;
        }

        public static void End(string deviceName)
        {
            if (Exists(deviceName)) _clip = null;
        }

        public static bool IsRecording(string deviceName)
        {
            Fill();
            return _clip != null && Exists(deviceName);
        }

        /// <summary>The frame in the clip that the recording writes next; 0 when not recording.</summary>
        public static int GetPosition(string deviceName)
        {
            Fill();
            return _clip != null && Exists(deviceName) ? (int)(_written % _clip.samples) : 0;
        }

        /// <summary>0 and 0, Unity's answer for a device that takes any rate: the file is resampled to the rate asked for.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        private static bool Exists(string deviceName) =>
            _file != null && (string.IsNullOrEmpty(deviceName) || deviceName == DeviceName);

        /// <summary>
        /// The GameHost names the device's WAV file; null unplugs the device, which ends a recording.
        /// A recording that runs goes on with the new file from its start.
        /// </summary>
        internal static void SetFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                _file = null;
                _clip = null;
                return;
            }
            float[] samples = AudioWav.ReadMono(path, out int rate);
            Fill();
            _file = samples;
            _fileRate = rate;
            if (_clip != null)
            {
                _sound = AudioWav.Resample(samples, rate, _clip.frequency);
                _soundStart = _written;
            }
        }

        /// <summary>Writes the frames that real time has brought since the last call.</summary>
        internal static void Fill()
        {
            if (_clip == null) return;
            int length = _clip.samples;
            long target = (long)((AudioEngine.Now - _startedAt) * _clip.frequency);
            if (!_loop && target > length) target = length;
            // The clip holds its length at most; older frames would be overwritten anyway.
            if (target - _written > length) _written = target - length;
            float[] data = _clip.Data;
            for (; _written < target; _written++)
            {
                long at = _written - _soundStart;
                data[(int)(_written % length)] = at >= 0 && at < _sound.Length ? _sound[at] : 0f;
            }
            if (!_loop && _written >= length) _clip = null;
        }
    }
}
