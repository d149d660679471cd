// Stand-in for the player at the keyboard and mouse: the GameHost's stdin commands. Each answer
// ends with a line "> ok" or "> error: ...".
using System;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace GameHost
{
    public sealed class Commands
    {
        private readonly FrameClock _frames;

        public Commands(FrameClock frames)
        {
            _frames = frames;
        }

        public bool Quit { get; private set; }

        public void Run(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "frames": _frames.Run(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "wait": _frames.RunFor(double.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "key":
                        KeyCode key = ParseKey(arg);
                        Input.Press(key);
                        _frames.Run(1);
                        Input.Release(key);
                        _frames.Run(1);
                        break;
                    case "hold": Input.Press(ParseKey(arg)); _frames.Run(1); break;
                    case "release": Input.Release(ParseKey(arg)); _frames.Run(1); break;
                    case "click": Click(arg); break;
                    case "type":
                        Input.Type(arg);
                        EngineHost.Type(arg);
                        _frames.Run(1);
                        break;
                    case "screen": Screen(); break;
                    case "quit": Quit = true; break;
                    default: throw new ArgumentException("unknown command " + parts[0]);
                }
                Console.WriteLine("> ok");
            }
            catch (Exception e)
            {
                Console.WriteLine("> error: " + e.Message);
            }
        }

        private static KeyCode ParseKey(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>
        /// Clicks the button whose text contains <paramref name="text"/>: an IMGUI control of the last
        /// frame, else an active 3D pointer button (by its own or its children's labels), whose
        /// OnActivate is called as the game's pointer calls it. Then runs frames for the click to act.
        /// </summary>
        private void Click(string text)
        {
            if (text.Length == 0) throw new ArgumentException("click needs a button text");
            if (!EngineHost.Click(text))
            {
                GoPointerButton button = FindPointerButton(text);
                if (button == null)
                {
                    GuiControl disabled = EngineHost.FindGuiControl(text);
                    throw new ArgumentException(disabled != null
                        ? "button \"" + text + "\" is disabled"
                        : "no button \"" + text + "\"");
                }
                try
                {
                    button.OnActivate();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            _frames.Run(2);
        }

        /// <summary>The active pointer button whose labels match best (same text, then containing it), or null.</summary>
        private static GoPointerButton FindPointerButton(string text)
        {
            GoPointerButton best = null;
            int bestScore = int.MaxValue;
            foreach (GameObject go in EngineHost.Objects.Where(g => g.activeInHierarchy))
            {
                TextMesh[] labels = go.GetComponentsInChildren<TextMesh>();
                foreach (GoPointerButton button in go.GetComponents<GoPointerButton>())
                {
                    int score = labels.Select(l => Score(l.text, text)).DefaultIfEmpty(int.MaxValue).Min();
                    if (score < bestScore)
                    {
                        best = button;
                        bestScore = score;
                    }
                }
            }
            return best;
        }

        /// <summary>0: the same text, 1: contains it, 2: contains it in another case, else no match.</summary>
        private static int Score(string candidate, string text)
        {
            if (string.IsNullOrEmpty(candidate)) return int.MaxValue;
            if (candidate == text) return 0;
            if (candidate.IndexOf(text, StringComparison.Ordinal) >= 0) return 1;
            if (candidate.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            return int.MaxValue;
        }

        /// <summary>
        /// The texts a player sees: the labels of active objects, then the IMGUI controls of the last
        /// frame, one a line as "[kind] text".
        /// </summary>
        private static void Screen()
        {
            foreach (GameObject go in EngineHost.Objects.Where(g => g.activeInHierarchy))
            {
                TextMesh text = go.GetComponent<TextMesh>();
                if (text != null && text.text.Length > 0) Console.WriteLine("  " + text.text);
            }
            foreach (GuiControl control in EngineHost.GuiControls)
            {
                if (control.Text.Length == 0 && control.Kind != GuiControl.Field) continue;
                string line = "  [" + control.Kind + "] ";
                if (control.Kind == GuiControl.Toggle) line += control.On ? "on " : "off ";
                line += control.Text;
                if (control.Focused) line += " (focused)";
                if (!control.Enabled) line += " (disabled)";
                Console.WriteLine(line);
            }
        }
    }
}
