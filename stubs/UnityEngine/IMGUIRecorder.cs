// Stand-in for the Unity engine's immediate-mode GUI loop: the OnGUI passes of a frame, the
// record of the controls drawn in its Repaint pass, keyboard focus, and the clicks and typing that
// the GameHost hands over, which reach the controls in the next frame's input passes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class GuiRecorder
    {
        /// <summary>A control as the next frame finds it again: its kind, then its name or text and place.</summary>
        private sealed class Target
        {
            public string Kind;
            public string Text;
            public string Name;
            public int Ordinal;
            public int FieldIndex;
        }

        private static readonly Queue<EventType> Passes = new Queue<EventType>();
        private static readonly Dictionary<(string, string), int> Ordinals = new Dictionary<(string, string), int>();
        private static readonly Stack<string> Groups = new Stack<string>();
        private static List<GuiControl> _drawn = new List<GuiControl>();
        private static List<GuiControl> _last = new List<GuiControl>();
        private static bool _repainted;
        private static int _fieldCount;
        private static GuiControl _previous;
        private static string _nextName;
        private static string _lastError;

        private static Target _click;
        private static Target _clicking;
        private static string _typed;
        private static string _typing;

        private static string _focusName;
        private static int _focusIndex = -1;
        private static int _focusedId;

        /// <summary>The controls of the last frame's Repaint pass, in drawing order.</summary>
        public static IReadOnlyList<GuiControl> Last => _last;

        public static void BeginFrame()
        {
            _clicking = _click;
            _click = null;
            _typing = _typed;
            _typed = null;
            Passes.Clear();
            if (_clicking != null)
            {
                Passes.Enqueue(EventType.Layout);
                Passes.Enqueue(EventType.MouseDown);
                Passes.Enqueue(EventType.Layout);
                Passes.Enqueue(EventType.MouseUp);
            }
            if (_typing != null)
            {
                Passes.Enqueue(EventType.Layout);
                Passes.Enqueue(EventType.KeyDown);
            }
            Passes.Enqueue(EventType.Layout);
            Passes.Enqueue(EventType.Repaint);
            _repainted = false;
        }

        /// <summary>Starts the next OnGUI pass of the frame; false when the frame has none left.</summary>
        public static bool NextPass()
        {
            CheckGroups();
            if (Passes.Count == 0)
            {
                Event.current = null;
                return false;
            }
            EventType type = Passes.Dequeue();
            Event.current = new Event(type);
            Ordinals.Clear();
            Groups.Clear();
            _fieldCount = 0;
            _previous = null;
            _nextName = null;
            GUI.enabled = true;
            if (type == EventType.Repaint)
            {
                _drawn = new List<GuiControl>();
                _repainted = true;
            }
            return true;
        }

        public static void EndFrame()
        {
            if (_repainted) _last = _drawn;
            _clicking = null;
            _typing = null;
            Event.current = null;
        }

        private static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        private static bool Is(EventType type) => Event.current != null && Event.current.type == type;

        /// <summary>A control is drawn: it gets its place in the pass, and in a Repaint pass its record.</summary>
        private static GuiControl Draw(string kind, string text)
        {
            text = text ?? "";
            var key = (kind, text);
            Ordinals.TryGetValue(key, out int ordinal);
            Ordinals[key] = ordinal + 1;
            var control = new GuiControl(kind, text, _nextName, GUI.enabled)
            {
                Ordinal = ordinal,
                FieldIndex = kind == GuiControl.Field ? _fieldCount++ : -1,
            };
            if (kind == GuiControl.Field && _previous != null && _previous.Kind == GuiControl.Label)
                control.FieldLabel = _previous.Text;
            _nextName = null;
            _previous = control;
            if (Repainting) _drawn.Add(control);
            return control;
        }

        private static bool Matches(Target target, GuiControl control)
        {
            if (target == null || target.Kind != control.Kind) return false;
            if (control.Kind == GuiControl.Field)
                return target.Name != null ? control.Name == target.Name : control.FieldIndex == target.FieldIndex;
            return control.Text == target.Text && control.Ordinal == target.Ordinal;
        }

        /// <summary>
        /// The GameHost's click reaches this control: it takes both mouse events, the MouseUp uses
        /// the click up, and the control acts in the pass of <paramref name="acts"/>.
        /// </summary>
        private static bool TakeClick(GuiControl control, EventType acts)
        {
            if (!control.Enabled || Event.current == null || !Matches(_clicking, control)) return false;
            EventType now = Event.current.type;
            if (now != EventType.MouseDown && now != EventType.MouseUp) return false;
            Event.current.Use();
            if (now == EventType.MouseUp) _clicking = null;
            return now == acts;
        }

        public static void Label(string text) => Draw(GuiControl.Label, text);

        public static void Window(string title) => Draw(GuiControl.Window, title);

        public static bool Button(string text) => TakeClick(Draw(GuiControl.Button, text), EventType.MouseUp);

        public static bool Toggle(bool value, string text)
        {
            GuiControl control = Draw(GuiControl.Toggle, text);
            control.On = value;
            return TakeClick(control, EventType.MouseUp) ? !value : value;
        }

        public static float Slider(float value)
        {
            Draw(GuiControl.Slider, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        public static string TextField(string value, int maxLength)
        {
            value = value ?? "";
            GuiControl control = Draw(GuiControl.Field, value);
            if (TakeClick(control, EventType.MouseDown))
            {
                _focusName = control.Name;
                _focusIndex = control.Name == null ? control.FieldIndex : -1;
            }
            bool focused = _focusName != null ? control.Name == _focusName : _focusIndex == control.FieldIndex;
            if (!focused) return value;
            control.Focused = true;
            _focusedId = control.FieldIndex + 1;
            if (_typing != null && control.Enabled && Is(EventType.KeyDown))
            {
                // A backspace takes the last character away, as the field's Backspace key does.
                foreach (char c in _typing)
                    if (c != '\b') value += c;
                    else if (value.Length > 0) value = value.Substring(0, value.Length - 1);
                if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
                _typing = null;
                Event.current.Use();
            }
            return value;
        }

        public static void SetNextControlName(string name) => _nextName = string.IsNullOrEmpty(name) ? null : name;

        public static string FocusedName => _focusName ?? "";

        public static void Focus(string name)
        {
            _focusName = string.IsNullOrEmpty(name) ? null : name;
            _focusIndex = -1;
            _focusedId = 0;
        }

        public static int KeyboardControl
        {
            get => _focusName == null && _focusIndex < 0 ? 0 : _focusedId;
            set
            {
                _focusName = null;
                _focusIndex = value > 0 ? value - 1 : -1;
                _focusedId = Math.Max(value, 0);
            }
        }

        public static void BeginGroup(string kind) => Groups.Push(kind);

        public static void EndGroup(string kind)
        {
            if (Groups.Count == 0) Error("GUI Error: End" + kind + " was called without a matching Begin" + kind + ".");
            else if (Groups.Peek() != kind) Error("GUI Error: End" + kind + " ends a " + Groups.Pop() + " group.");
            else Groups.Pop();
        }

        private static void CheckGroups()
        {
            if (Event.current != null && Groups.Count > 0)
                Error("GUI Error: Invalid GUILayout state: Begin" + Groups.Peek() + " has no matching End" + Groups.Peek() + ".");
        }

        /// <summary>Logged as Unity logs it, once until the next different error, so a broken OnGUI does not flood the log.</summary>
        private static void Error(string message)
        {
            if (message == _lastError) return;
            _lastError = message;
            Debug.LogError(message);
        }

        /// <summary>
        /// Clicks, in the next frame, the enabled button, toggle or text field of the last frame
        /// whose text (for a field also its name or the label drawn just before it) contains
        /// <paramref name="text"/>, an exact match first. False when none does.
        /// </summary>
        public static bool Click(string text)
        {
            GuiControl control = Find(text, true);
            if (control == null) return false;
            _click = new Target
            {
                Kind = control.Kind,
                Text = control.Text,
                Name = control.Name,
                Ordinal = control.Ordinal,
                FieldIndex = control.FieldIndex,
            };
            return true;
        }

        /// <summary>The best clickable control of the last frame for <paramref name="text"/>, or null.</summary>
        public static GuiControl Find(string text, bool enabledOnly)
        {
            GuiControl best = null;
            int bestScore = int.MaxValue;
            foreach (GuiControl control in _last)
            {
                if (!control.Clickable || (enabledOnly && !control.Enabled)) continue;
                int score = new[] { control.Text, control.Name, control.FieldLabel }.Min(s => Score(s, text));
                if (score < bestScore)
                {
                    best = control;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>0: the same text, 1: contains it, 2: contains it in another case, else no match.</summary>
        public static int Score(string candidate, string text)
        {
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(text)) return int.MaxValue;
            if (candidate == text) return 0;
            if (candidate.IndexOf(text, StringComparison.Ordinal) >= 0) return 1;
            if (candidate.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            return int.MaxValue;
        }

        /// <summary>Types into the focused text field in the next frame; false when the last frame drew none.</summary>
        public static bool Type(string text)
        {
            if (string.IsNullOrEmpty(text) || !_last.Any(c => c.Focused)) return false;
            _typed = (_typed ?? "") + text;
            return true;
        }
    }
}
