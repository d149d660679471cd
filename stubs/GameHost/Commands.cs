// Stand-in for the player at the keyboard: the GameHost's stdin commands. Each answer ends with
// a line "> ok" or "> error: ...".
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

        /// <summary>The texts a player sees: the labels of active objects.</summary>
        private static void Screen()
        {
            foreach (GameObject go in EngineHost.Objects.Where(g => g.activeInHierarchy))
            {
                TextMesh text = go.GetComponent<TextMesh>();
                if (text != null && text.text.Length > 0) Console.WriteLine("  " + text.text);
            }
        }
    }
}
