// Stand-in for the Unity engine: AudioSource, which plays its clip (and one-shots) into the mix
// that AudioEngine renders each frame, 2D or attenuated by distance to the AudioListener.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        private float _volume = 1f;
        private float _pitch = 1f;
        private float _spatialBlend;
        private int _priority = 128;

        /// <summary>A clip started by PlayOneShot: it plays once at the source's pitch and volume.</summary>
        internal sealed class OneShot
        {
            public AudioClip Clip;
            public double Position;
            public float Scale;
        }

        // Playback state; AudioEngine advances it as it mixes.
        internal bool ClipPlaying;
        internal double ClipPosition;
        internal readonly List<OneShot> OneShots = new List<OneShot>();
        internal bool Virtual;
        /// <summary>isActiveAndEnabled as the mix last saw it; null before it saw the source.</summary>
        internal bool? SeenActive;
        internal AnimationCurve CustomRolloff;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>0 is the most important; when voices run short the least important become virtual.</summary>
        public int priority
        {
            get => _priority;
            set => _priority = value < 0 ? 0 : value > 256 ? 256 : value;
        }

        /// <summary>Held; the mix applies no Doppler shift.</summary>
        public float dopplerLevel { get; set; } = 1f;

        /// <summary>Held; 3D sources are attenuated, not panned.</summary>
        public float spread { get; set; }

        /// <summary>Held; nothing pauses the listener here.</summary>
        public bool ignoreListenerPause { get; set; }

        /// <summary>Held; the stand-in has no mixer, every source goes straight to the output.</summary>
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => _pitch;
            set => _pitch = Mathf.Clamp(value, -3f, 3f);
        }

        /// <summary>0 is 2D, 1 is fully attenuated by distance; between, a blend of the two gains.</summary>
        public float spatialBlend
        {
            get => _spatialBlend;
            set => _spatialBlend = Mathf.Clamp01(value);
        }

        /// <summary>True while the clip or a one-shot plays; a disabled source plays nothing.</summary>
        public bool isPlaying => isActiveAndEnabled && (ClipPlaying || OneShots.Count > 0);

        /// <summary>True while it plays but lost its voice to more important sources, so it is not heard.</summary>
        public bool isVirtual => isPlaying && Virtual;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) CustomRolloff = curve;
        }

        /// <summary>Plays the clip from its start.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (clip == null) return;
            ClipPlaying = true;
            ClipPosition = 0;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            OneShots.Add(new OneShot { Clip = clip, Scale = volumeScale });
        }

        /// <summary>Stops the clip and every one-shot.</summary>
        public void Stop()
        {
            ClipPlaying = false;
            ClipPosition = 0;
            OneShots.Clear();
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
    }
}
