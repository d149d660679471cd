// Stand-in for the Unity engine: the audio output's settings, the AudioListener that hears the
// mix, and the mixer group that sources name as their output (held, with no mixer behind it).
namespace UnityEngine
{
    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        private static AudioConfigurationChangeHandler _configurationChanged;

        /// <summary>The mix's rate: 48000 Hz, stereo.</summary>
        public static int outputSampleRate => AudioEngine.OutputRate;

        /// <summary>The stand-in's output device and rate never change, so this is never raised.</summary>
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged
        {
            add => _configurationChanged += value;
            remove => _configurationChanged -= value;
        }
    }

    /// <summary>
    /// The ears of the scene, usually on the camera: 3D sources are attenuated by their distance to
    /// the first active one. With none, the mix is silent, as in Unity.
    /// </summary>
    public sealed class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
