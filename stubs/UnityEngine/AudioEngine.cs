// Stand-in for the Unity engine: the audio thread, run on the main thread once a frame. It
// mixes the audio that real time has brought since the last frame, in blocks of 1024 frames at
// 48 kHz stereo. Each playing source renders its clip and one-shots (pitch, volume, 2D or
// attenuated by distance to the AudioListener), the OnAudioFilterRead of the behaviours on the
// source's object run over that block, and the block is added to the mix, which can be written
// to a WAV file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class AudioEngine
    {
        public const int OutputRate = 48000;
        private const int Channels = 2;
        private const int BlockFrames = 1024;
        // Unity's default count of real voices; sources past it (least important first) go virtual.
        private const int RealVoices = 32;
        // After a stall longer than this, the time beyond it is dropped instead of mixed at once.
        private const int MaxCatchUpFrames = OutputRate;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static long _mixedFrames;
        private static readonly float[] Mix = new float[BlockFrames * Channels];
        private static readonly float[] Block = new float[BlockFrames * Channels];
        private static readonly object[] FilterArgs = { Block, Channels };
        private static readonly Dictionary<Type, MethodInfo> Filters = new Dictionary<Type, MethodInfo>();
        private static AudioWav.Writer _recording;

        /// <summary>Seconds of real time since the audio clock started.</summary>
        public static double Now => Clock.Elapsed.TotalSeconds;

        /// <summary>Once a frame, after LateUpdate: the microphone catches up, then the mix does.</summary>
        public static void Frame()
        {
            Microphone.Fill();
            List<AudioSource> playing = UpdateSources();
            long due = (long)(Now * OutputRate);
            if (due - _mixedFrames > MaxCatchUpFrames) _mixedFrames = due - MaxCatchUpFrames;
            while (due - _mixedFrames >= BlockFrames)
            {
                MixBlock(playing);
                _mixedFrames += BlockFrames;
            }
        }

        public static void StartRecording(string wavPath)
        {
            StopRecording();
            _recording = new AudioWav.Writer(wavPath, OutputRate, Channels);
        }

        public static void StopRecording()
        {
            _recording?.Dispose();
            _recording = null;
        }

        /// <summary>
        /// Starts sources that became active with playOnAwake and a clip, stops those that became
        /// inactive, and gives the real voices to the most important playing sources (priority,
        /// then loudness). Returns the playing ones.
        /// </summary>
        private static List<AudioSource> UpdateSources()
        {
            AudioListener listener = Listener();
            var playing = new List<AudioSource>();
            foreach (AudioSource source in Scene.Find(typeof(AudioSource), true).Cast<AudioSource>())
            {
                bool active = source.isActiveAndEnabled;
                if (active && source.SeenActive != true && source.playOnAwake && source.clip != null) source.Play();
                else if (!active && source.SeenActive == true) source.Stop();
                source.SeenActive = active;
                if (source.isPlaying) playing.Add(source);
            }
            List<AudioSource> ranked = playing
                .OrderBy(s => s.priority)
                .ThenByDescending(s => s.volume * Attenuation(s, listener))
                .ToList();
            for (int i = 0; i < ranked.Count; i++) ranked[i].Virtual = i >= RealVoices;
            return playing;
        }

        private static AudioListener Listener() => (AudioListener)Scene.Find(typeof(AudioListener), false).FirstOrDefault();

        private static void MixBlock(List<AudioSource> sources)
        {
            Array.Clear(Mix, 0, Mix.Length);
            AudioListener listener = Listener();
            foreach (IGrouping<GameObject, AudioSource> group in sources.GroupBy(s => s.gameObject))
            {
                Array.Clear(Block, 0, Block.Length);
                bool heard = false;
                foreach (AudioSource source in group)
                {
                    if (!source.isPlaying) continue;
                    float gain = source.Virtual ? 0f : source.volume * Attenuation(source, listener);
                    Render(source, gain);
                    heard |= !source.Virtual;
                }
                if (!heard) continue;
                RunFilters(group.Key);
                for (int i = 0; i < Mix.Length; i++) Mix[i] += Block[i];
            }
            // Without a listener nothing is heard, though sources play on and filters run.
            if (listener == null) Array.Clear(Mix, 0, Mix.Length);
            _recording?.Write(Mix, Mix.Length);
        }

        /// <summary>Adds the source's clip and one-shots, at its pitch and times <paramref name="gain"/>, into Block.</summary>
        private static void Render(AudioSource source, float gain)
        {
            float pitch = source.pitch;
            if (source.ClipPlaying)
            {
                AudioClip clip = source.clip;
                if (clip == null) source.ClipPlaying = false;
                else source.ClipPlaying = Read(clip, ref source.ClipPosition, pitch, source.loop, gain);
            }
            for (int i = source.OneShots.Count - 1; i >= 0; i--)
            {
                AudioSource.OneShot shot = source.OneShots[i];
                if (shot.Clip == null || !Read(shot.Clip, ref shot.Position, pitch, false, gain * shot.Scale))
                    source.OneShots.RemoveAt(i);
            }
        }

        /// <summary>
        /// Adds one block of <paramref name="clip"/> from <paramref name="position"/> (in clip frames)
        /// into Block, resampled to the output rate at <paramref name="pitch"/> (linear interpolation;
        /// mono goes to both sides, more than two channels give their first two). A pitch of 0 or less
        /// holds the clip. False when a clip that does not loop has ended.
        /// </summary>
        private static bool Read(AudioClip clip, ref double position, float pitch, bool loop, float gain)
        {
            if (pitch <= 0f) return true;
            int frames = clip.samples;
            int channels = clip.channels;
            float[] data = clip.Data;
            double step = (double)clip.frequency * pitch / OutputRate;
            for (int f = 0; f < BlockFrames; f++)
            {
                if (position >= frames)
                {
                    if (!loop) return false;
                    position %= frames;
                }
                int i0 = (int)position;
                int i1 = i0 + 1 < frames ? i0 + 1 : loop ? 0 : i0;
                float frac = (float)(position - i0);
                float left = Sample(data, channels, i0, 0, i1, frac);
                float right = channels > 1 ? Sample(data, channels, i0, 1, i1, frac) : left;
                Block[f * Channels] += left * gain;
                Block[f * Channels + 1] += right * gain;
                position += step;
            }
            if (!loop && position >= frames) return false;
            return true;
        }

        private static float Sample(float[] data, int channels, int i0, int channel, int i1, float frac)
        {
            float a = data[i0 * channels + channel];
            float b = data[i1 * channels + channel];
            return a + (b - a) * frac;
        }

        /// <summary>
        /// The gain for the source's distance to the listener, blended with 1 (2D) by spatialBlend.
        /// Linear: 1 to minDistance, down to 0 at maxDistance. Logarithmic: minDistance / distance,
        /// held beyond maxDistance. Custom: the curve at distance / maxDistance (logarithmic without one).
        /// </summary>
        private static float Attenuation(AudioSource source, AudioListener listener)
        {
            float blend = source.spatialBlend;
            if (blend <= 0f || listener == null) return 1f;
            float distance = Vector3.Distance(source.transform.position, listener.transform.position);
            float min = source.minDistance, max = source.maxDistance;
            float gain;
            if (source.rolloffMode == AudioRolloffMode.Custom && source.CustomRolloff != null)
                gain = Mathf.Clamp01(source.CustomRolloff.Evaluate(max > 0f ? distance / max : 0f));
            else if (source.rolloffMode == AudioRolloffMode.Linear)
                gain = distance <= min ? 1f : distance >= max ? 0f : (max - distance) / (max - min);
            else
                gain = distance <= min ? 1f : min / Math.Min(distance, Math.Max(max, min));
            return 1f - blend + blend * gain;
        }

        /// <summary>Runs OnAudioFilterRead(float[], int) of the object's enabled behaviours, in component order, over Block.</summary>
        private static void RunFilters(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
            {
                if (!behaviour.isActiveAndEnabled) continue;
                MethodInfo filter = FilterOf(behaviour.GetType());
                if (filter == null) continue;
                try
                {
                    filter.Invoke(behaviour, FilterArgs);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        private static MethodInfo FilterOf(Type type)
        {
            if (Filters.TryGetValue(type, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            return Filters[type] = found;
        }
    }
}
