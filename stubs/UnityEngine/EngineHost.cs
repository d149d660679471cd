// Stand-in for the Unity engine's player loop, as the GameHost drives it: one call a frame,
// a view of the scene for the host's commands, and the player's mouse and keyboard on the
// immediate-mode GUI.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Runs one frame of <paramref name="deltaTime"/> unscaled seconds.</summary>
        public static void Frame(float deltaTime) => Scene.Frame(deltaTime);

        /// <summary>Builds the scene with a build index when the game loads it (0 is the title).</summary>
        public static System.Action<int> SceneBuilder
        {
            set => Scene.SceneBuilder = value;
        }

        /// <summary>The game is closing: every behaviour gets OnApplicationQuit.</summary>
        public static void Quit() => Scene.Quit();

        /// <summary>Every live GameObject, active or not.</summary>
        public static IEnumerable<GameObject> Objects => Scene.AllObjects();

        /// <summary>
        /// Starts writing the mix to <paramref name="wavPath"/> (16-bit PCM WAV, 48 kHz stereo) from
        /// the next frame on, replacing the file; a running recording is closed first. The file is
        /// whole after every frame.
        /// </summary>
        public static void StartRecording(string wavPath) => AudioEngine.StartRecording(wavPath);

        /// <summary>Stops writing the mix and closes the file.</summary>
        public static void StopRecording() => AudioEngine.StopRecording();

        /// <summary>
        /// The microphone plays this WAV file: Microphone.devices lists "Stand-in microphone", and
        /// a recording records the file from its start in real time. Null unplugs the microphone.
        /// </summary>
        public static void SetMicrophoneFile(string wavPath) => Microphone.SetFile(wavPath);

        /// <summary>Every particle the system has emitted so far, by Emit or by its emission.</summary>
        public static int ParticlesEmitted(ParticleSystem system) => system.EmittedTotal;

        /// <summary>The names of the clips the source plays now: its clip, then its one-shots.</summary>
        public static IEnumerable<string> PlayingClips(AudioSource source)
        {
            if (!source.isPlaying) yield break;
            if (source.ClipPlaying && source.clip != null) yield return source.clip.name;
            foreach (AudioSource.OneShot shot in source.OneShots) yield return shot.Clip.name;
        }

        /// <summary>The IMGUI controls drawn in the last frame, in drawing order.</summary>
        public static IReadOnlyList<GuiControl> GuiControls => GuiRecorder.Last;

        /// <summary>
        /// Clicks the enabled IMGUI button, toggle or text field of the last frame whose text (for a
        /// field also its control name or the label drawn just before it) contains
        /// <paramref name="text"/>, preferring an exact match, then a match in the same case. The
        /// next frame's OnGUI sees the click: the button returns true, the toggle flips, the field
        /// takes the keyboard focus. False when no enabled control matches.
        /// </summary>
        public static bool Click(string text) => GuiRecorder.Click(text);

        /// <summary>The clickable IMGUI control of the last frame that matches <paramref name="text"/>, enabled or not; null if none.</summary>
        public static GuiControl FindGuiControl(string text) => GuiRecorder.Find(text, false);

        /// <summary>
        /// Types <paramref name="text"/> into the focused IMGUI text field: its TextField returns the
        /// text added in the next frame. False when the last frame drew no focused field. Input.Type
        /// is separate, for code that reads Input.inputString.
        /// </summary>
        public static bool Type(string text) => GuiRecorder.Type(text);
    }

    /// <summary>An IMGUI control as the last frame drew it.</summary>
    public sealed class GuiControl
    {
        public const string Button = "button";
        public const string Toggle = "toggle";
        public const string Field = "field";
        public const string Label = "label";
        public const string Slider = "slider";
        public const string Window = "window";

        internal GuiControl(string kind, string text, string name, bool enabled)
        {
            Kind = kind;
            Text = text;
            Name = name;
            Enabled = enabled;
        }

        /// <summary>button, toggle, field, label, slider or window.</summary>
        public string Kind { get; }

        /// <summary>The caption; a field's current text; a slider's value; a window's title.</summary>
        public string Text { get; }

        /// <summary>The name GUI.SetNextControlName gave it, or null.</summary>
        public string Name { get; }

        /// <summary>False when drawn with GUI.enabled false.</summary>
        public bool Enabled { get; }

        /// <summary>A toggle's value.</summary>
        public bool On { get; internal set; }

        /// <summary>A text field that has the keyboard focus.</summary>
        public bool Focused { get; internal set; }

        /// <summary>For a field, the text of the label drawn just before it, or null.</summary>
        public string FieldLabel { get; internal set; }

        public bool Clickable => Kind == Button || Kind == Toggle || Kind == Field;

        internal int Ordinal;
        internal int FieldIndex;
    }
}
