// Stand-in for the player at the keyboard and mouse: the GameHost's stdin commands. Each answer
// ends with a line "> ok" or "> error: ...".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace GameHost
{
    public sealed class Commands
    {
        private readonly FrameClock _frames;
        private string _recording;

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
                        // As in Unity, Return and Backspace also reach Input.inputString, and a
                        // Backspace reaches the focused text field.
                        string typed = KeyText(key);
                        if (typed != null) Input.Type(typed);
                        if (key == KeyCode.Backspace) EngineHost.Type(typed);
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
                    case "load": Load(arg); break;
                    case "save": Save(); break;
                    case "show": Show(arg); break;
                    case "do": Do(arg); break;
                    case "pick": Pick(arg); break;
                    case "mic": Mic(arg); break;
                    case "record": Record(arg); break;
                    case "config": ReloadConfig(arg); break;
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

        /// <summary>What a key press adds to Input.inputString in Unity: "\n" for Return and Enter, "\b" for Backspace; null for keys that add no text here.</summary>
        private static string KeyText(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return "\n";
                case KeyCode.Backspace:
                    return "\b";
                default:
                    return null;
            }
        }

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
        /// load SLOT: the game loads save slot SLOT (0..6) as the title's Continue does (a new world
        /// when the slot is empty), then frames run until it plays. Answers "  loaded slot N: M items".
        /// </summary>
        private void Load(string arg)
        {
            int slot = int.Parse(arg, CultureInfo.InvariantCulture);
            SaveLoadManager manager = Manager();
            manager.LoadGame(slot);
            for (int frame = 0; !GameState.playing; frame++)
            {
                if (frame >= 600) throw new TimeoutException("slot " + slot + " is still loading after 600 frames");
                _frames.Run(1);
            }
            int items = UnityEngine.Object.FindObjectsOfType<SaveablePrefab>().Length;
            Console.WriteLine("  loaded slot " + manager.currentSlot + ": " + items + " items");
        }

        /// <summary>save: the game saves the world to its loaded slot. Answers "  saved slot N: PATH".</summary>
        private static void Save()
        {
            SaveLoadManager manager = Manager();
            manager.SaveGame();
            Console.WriteLine("  saved slot " + manager.currentSlot + ": " + SaveLoadManager.SlotPath(manager.currentSlot));
        }

        /// <summary>
        /// config GUID: the loaded plug-in of that GUID reads its config file again (ConfigFile.Reload),
        /// as a configuration manager does after the player edits the file while the game runs.
        /// </summary>
        private static void ReloadConfig(string guid)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) || info.Instance == null)
                throw new ArgumentException("no plug-in " + guid);
            info.Instance.Config.Reload();
            Console.WriteLine("  reloaded " + info.Instance.Config.ConfigFilePath);
        }

        private static SaveLoadManager Manager() =>
            SaveLoadManager.instance ?? throw new InvalidOperationException("the game has no SaveLoadManager");

        /// <summary>
        /// show OBJECT: the active scene object of that name (or path end, "boat/deck"), one line each:
        /// "  name N", "  position (x, y, z)" (world, F2), "  rotation (x, y, z)" (world Euler angles,
        /// F2), "  parent P" ("none" at the root); for an item "  amount A, health H" (F2) and
        /// "  prefab index I, instance id J"; for a saveable scene object "  scene index K"; for the
        /// player (an object with a CharacterController) "  control on" when its controllers are on
        /// (it can move), else "  control off", and "  swimming" while it swims; for its needs "  food F, water W, sleep S, food debt D"
        /// (F3) and "  asleep" or "  awake"; for the sun "  time H, day D, timescale T" (H in hours, F3);
        /// "  held" for an item a pointer holds; for a particle system "  particles N live, M emitted,
        /// playing" (or "stopped"), and each child's as "  CHILD particles ..." (an avatar's effects); for a market "  supply S, ..., traded T, prices P, ..." (F2, by good)
        /// and the player's purse "  gold G, ..." (by currency); for a light "  light on, intensity I" (F2; or "light off"; a child's "  CHILD light ..."); for
        /// each playing audio source "  playing CLIP, CLIP at volume V" (its clip, then its one-shots; V F2); for a
        /// character model, "  wears PART, PART" (its active parts); for a forage spot "  grows ITEM"
        /// or "  empty"; for an anchor, "  anchor STATE, rope R" (raised, held, sinking or set; R its
        /// rope out in metres, F2); for the player its mission journal "  journal MISSION; ..." and for a
        /// mission office "  offers MISSION; ..." (Mission.ToString).
        /// </summary>
        private static void Show(string name)
        {
            GameObject go = FindObject(name);
            Transform t = go.transform;
            Console.WriteLine("  name " + go.name);
            Console.WriteLine("  position " + t.position);
            Console.WriteLine("  rotation " + t.eulerAngles);
            Console.WriteLine("  parent " + (t.parent != null ? t.parent.name : "none"));
            ShipItem item = go.GetComponent<ShipItem>();
            if (item != null)
                Console.WriteLine(FormattableString.Invariant($"  amount {item.amount:F2}, health {item.health:F2}"));
            if (item != null && item.held != null) Console.WriteLine("  held");
            if (item != null && !string.IsNullOrEmpty(item.lookText)) Console.WriteLine("  look " + item.lookText);
            Anchor anchor = go.GetComponent<Anchor>();
            if (anchor != null)
                Console.WriteLine(FormattableString.Invariant(
                    $"  anchor {(anchor.held != null ? "held" : anchor.set ? "set" : anchor.ropeLength > 0f ? "sinking" : "raised")}, rope {anchor.ropeLength:F2}"));
            PickupableBoatMooringRope mooring = go.GetComponent<PickupableBoatMooringRope>();
            if (mooring != null)
                Console.WriteLine(FormattableString.Invariant($"  mooring {(mooring.moored ? "moored" : "loose")}, rope {mooring.ropeLength:F2}"));
            SaveablePrefab saveable = go.GetComponent<SaveablePrefab>();
            if (saveable != null)
                Console.WriteLine("  prefab index " + saveable.prefabIndex + ", instance id " + saveable.instanceId);
            SaveableObject sceneObject = go.GetComponent<SaveableObject>();
            if (sceneObject != null) Console.WriteLine("  scene index " + sceneObject.sceneIndex);
            // A hull's damage: "  water level W" (F3), its bilge water as a fraction of what it holds.
            BoatDamage damage = go.GetComponent<BoatDamage>();
            if (damage != null) Console.WriteLine(FormattableString.Invariant($"  water level {damage.waterLevel:F3}"));
            // A sail: "  sail damage D, D, ..." (F2), each panel's wear.
            Sail sail = go.GetComponent<Sail>();
            if (sail != null) Console.WriteLine("  sail damage " + string.Join(", ", sail.damage.Select(d => d.ToString("F2", CultureInfo.InvariantCulture))));
            // A boat's customization: "  parts OPTION, OPTION", the option each changeable part has.
            SaveableBoatCustomization custom = go.GetComponent<SaveableBoatCustomization>();
            if (custom != null) Console.WriteLine("  parts " + string.Join(", ", custom.parts.Select(p => p.transform.GetChild(p.activeOption).name)));
            // A shop: "  for sale GOOD, GOOD" (or "nothing"), the goods in its bins.
            Shopkeeper shop = go.GetComponent<Shopkeeper>();
            if (shop != null)
            {
                string[] goods = shop.bins.Where(b => b != null).Select(b => b.name).ToArray();
                Console.WriteLine("  for sale " + (goods.Length > 0 ? string.Join(", ", goods) : "nothing"));
            }
            // A dog: "  dog owned", or "  dog for sale at P".
            Dog dog = go.GetComponent<Dog>();
            if (dog != null) Console.WriteLine(dog.owned ? "  dog owned" : "  dog for sale at " + dog.price);
            // A mission office: "  offers MISSION; MISSION" (or "nothing"), the missions on its board.
            PortDude office = go.GetComponent<PortDude>();
            if (office != null)
                Console.WriteLine("  offers " + (office.missions.Length > 0 ? string.Join("; ", office.missions.Select(m => m.ToString())) : "nothing"));
            // A forage spot holds the item it grew as its child until the item is taken.
            if (go.GetComponent<WorldItemSpawner>() != null)
            {
                ShipItem grown = go.GetComponentInChildren<ShipItem>();
                Console.WriteLine(grown != null ? "  grows " + grown.name : "  empty");
            }
            CharacterController body = go.GetComponent<CharacterController>();
            if (body != null)
            {
                OVRPlayerController mover = go.GetComponent<OVRPlayerController>();
                Console.WriteLine("  control " + (body.enabled && (mover == null || mover.enabled) ? "on" : "off"));
                if (PlayerSwimming.swimming) Console.WriteLine("  swimming");
                // The player's purse: "  gold N, N, N", each currency.
                Console.WriteLine("  gold " + string.Join(", ", PlayerGold.currency));
                // The player's missions: "  journal MISSION; MISSION" (or "empty"), as Mission.ToString says.
                Mission[] journal = PlayerMissions.missions.Where(m => m != null).ToArray();
                Console.WriteLine("  journal " + (journal.Length > 0 ? string.Join("; ", journal.Select(m => m.ToString())) : "empty"));
            }
            ShowEffects(go, "");
            // An avatar's effects (a pipe's ember, the smoke breathed out) are its children.
            foreach (Transform child in t) ShowEffects(child.gameObject, child.name + " ");
            if (go.GetComponent<PlayerNeeds>() != null)
            {
                Console.WriteLine(FormattableString.Invariant(
                    $"  food {PlayerNeeds.food:F3}, water {PlayerNeeds.water:F3}, sleep {PlayerNeeds.sleep:F3}, food debt {PlayerNeeds.foodDebt:F3}"));
                Console.WriteLine(GameState.sleeping ? "  asleep" : "  awake");
            }
            IslandMarket market = go.GetComponent<IslandMarket>();
            if (market != null)
            {
                Console.WriteLine("  supply " + string.Join(", ", market.currentSupply.Select(v => v.ToString("F2", CultureInfo.InvariantCulture)))
                    + ", traded " + market.debugTotalGoodsTraded.ToString("F2", CultureInfo.InvariantCulture)
                    + ", prices " + string.Join(", ", Enumerable.Range(0, market.currentSupply.Length).Select(market.GetPrice)));
                Console.WriteLine("  gold " + string.Join(", ", PlayerGold.currency));
            }
            Sun sun = go.GetComponent<Sun>();
            if (sun != null)
                Console.WriteLine(FormattableString.Invariant($"  time {sun.localTime:F3}, day {GameState.day}, timescale {Sun.timescale:F3}"));
            foreach (AudioSource audio in go.GetComponents<AudioSource>())
                if (audio.isPlaying) Console.WriteLine("  playing " + string.Join(", ", EngineHost.PlayingClips(audio))
                    + FormattableString.Invariant($" at volume {audio.volume:F2}"));
            // A character model: the parts it wears, as their renderers' objects are named.
            List<string> worn = go.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.name).ToList();
            if (worn.Count > 0) Console.WriteLine("  wears " + string.Join(", ", worn));
        }

        /// <summary>An object's particle system and light, each line after <paramref name="prefix"/>.</summary>
        private static void ShowEffects(GameObject go, string prefix)
        {
            ParticleSystem particles = go.GetComponent<ParticleSystem>();
            if (particles != null)
                Console.WriteLine("  " + prefix + "particles " + particles.particleCount + " live, " + EngineHost.ParticlesEmitted(particles)
                    + " emitted, " + (particles.isPlaying ? "playing" : "stopped"));
            Light light = go.GetComponent<Light>();
            if (light != null)
                Console.WriteLine(FormattableString.Invariant($"  {prefix}light {(light.enabled ? "on" : "off")}, intensity {light.intensity:F2}"));
        }

        /// <summary>
        /// do OBJECT METHOD [ARGS]: calls the public method METHOD on the first component of the active
        /// object OBJECT that has one with as many parameters as ARGS (each a float, int, bool, string,
        /// enum name, or the name of an object whose component it passes; "double quotes" keep spaces), as the game's own input would, then runs a
        /// frame. A returned value is printed as "  returned V". "do OBJECT position X Y Z" instead
        /// sets the object's world position (as if carried there) and prints "  position (x, y, z)";
        /// "do OBJECT rotation X Y Z" turns it to those world Euler angles (as the player turns) and
        /// prints "  rotation (x, y, z)";
        /// "do OBJECT velocity X Y Z" sets its rigid body moving at that world velocity, in m/s, as a
        /// throw does, and prints "  velocity (x, y, z)".
        /// </summary>
        private void Do(string arg)
        {
            List<string> words = Words(arg);
            if (words.Count < 2) throw new ArgumentException("do needs an object and a method");
            GameObject go = FindObject(words[0]);
            string method = words[1];
            string[] args = words.Skip(2).ToArray();
            if (method == "position")
            {
                if (args.Length != 3) throw new ArgumentException("do OBJECT position needs X Y Z");
                go.transform.position = new Vector3(ParseFloat(args[0]), ParseFloat(args[1]), ParseFloat(args[2]));
                Console.WriteLine("  position " + go.transform.position);
            }
            else if (method == "rotation")
            {
                if (args.Length != 3) throw new ArgumentException("do OBJECT rotation needs X Y Z");
                go.transform.rotation = Quaternion.Euler(ParseFloat(args[0]), ParseFloat(args[1]), ParseFloat(args[2]));
                Console.WriteLine("  rotation " + go.transform.eulerAngles);
            }
            else if (method == "velocity")
            {
                if (args.Length != 3) throw new ArgumentException("do OBJECT velocity needs X Y Z");
                Rigidbody body = go.GetComponent<Rigidbody>() ?? throw new ArgumentException(go.name + " has no rigid body");
                body.isKinematic = false;
                body.velocity = new Vector3(ParseFloat(args[0]), ParseFloat(args[1]), ParseFloat(args[2]));
                Console.WriteLine("  velocity " + body.velocity);
            }
            else
            {
                Invoke(go, method, args);
            }
            _frames.Run(1);
        }

        private static void Invoke(GameObject go, string name, string[] args)
        {
            foreach (Component component in go.GetComponents<Component>())
            {
                foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (method.Name != name || method.IsGenericMethodDefinition) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != args.Length) continue;
                    var values = new object[args.Length];
                    for (int i = 0; i < args.Length; i++) values[i] = Convert(args[i], parameters[i].ParameterType);
                    object result;
                    try
                    {
                        result = method.Invoke(component, values);
                    }
                    catch (TargetInvocationException e)
                    {
                        throw e.InnerException ?? e;
                    }
                    if (method.ReturnType != typeof(void))
                        Console.WriteLine("  returned " + (result == null ? "null" : System.Convert.ToString(result, CultureInfo.InvariantCulture)));
                    return;
                }
            }
            throw new ArgumentException("no component of " + go.name + " has a public method " + name + " with " + args.Length + " parameters");
        }

        /// <summary>
        /// pick ITEM: the player's pointer takes the item in hand, as a click on it does, then a
        /// frame runs. Holding the left mouse button (hold Mouse0, release Mouse0) throws it.
        /// </summary>
        private void Pick(string name)
        {
            GoPointer pointer = UnityEngine.Object.FindObjectOfType<GoPointer>() ?? throw new InvalidOperationException("the player has no pointer");
            PickupableItem item = FindObject(name).GetComponent<PickupableItem>() ?? throw new ArgumentException(name + " is not an item");
            pointer.PickUpItem(item);
            if (pointer.GetHeldItem() != item) throw new InvalidOperationException("the pointer could not take " + name);
            _frames.Run(1);
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(float)) return ParseFloat(text);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // A component parameter takes that component of the object named.
            if (typeof(Component).IsAssignableFrom(type))
                return FindObject(text).GetComponent(type) ?? throw new ArgumentException(text + " has no " + type.Name);
            throw new ArgumentException("cannot pass \"" + text + "\" as " + type.Name);
        }

        private static float ParseFloat(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>The active object named <paramref name="name"/> or whose path ends with it; "#N" is the item of instance id N.</summary>
        private static GameObject FindObject(string name)
        {
            if (name.Length == 0) throw new ArgumentException("name an object");
            GameObject found = name[0] == '#'
                ? UnityEngine.Object.FindObjectsOfType<SaveablePrefab>().FirstOrDefault(item => "#" + item.instanceId == name)?.gameObject
                : GameObject.Find(name);
            return found ?? throw new ArgumentException("no object \"" + name + "\"");
        }

        /// <summary>Splits at spaces; "double quotes" keep a word's spaces.</summary>
        private static List<string> Words(string text)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any) words.Add(word.ToString());
            return words;
        }

        /// <summary>
        /// mic FILE.wav: the microphone plays the WAV file, in real time from the start of each
        /// recording the game makes. Answers "  microphone: PATH".
        /// </summary>
        private static void Mic(string path)
        {
            if (path.Length == 0) throw new ArgumentException("mic needs a WAV file");
            path = System.IO.Path.GetFullPath(path);
            EngineHost.SetMicrophoneFile(path);
            Console.WriteLine("  microphone: " + path);
        }

        /// <summary>
        /// record FILE.wav: writes what the game plays (16-bit PCM WAV, 48 kHz stereo) to the file
        /// from the next frame on, answering "  recording to PATH"; record stop closes it, answering
        /// "  recorded S s to PATH".
        /// </summary>
        private void Record(string arg)
        {
            if (arg.Length == 0) throw new ArgumentException("record needs a WAV file or stop");
            if (arg == "stop")
            {
                if (_recording == null) throw new InvalidOperationException("not recording");
                EngineHost.StopRecording();
                double seconds = (new System.IO.FileInfo(_recording).Length - 44) / (48000.0 * 2 * 2);
                Console.WriteLine(FormattableString.Invariant($"  recorded {seconds:F2} s to {_recording}"));
                _recording = null;
                return;
            }
            string path = System.IO.Path.GetFullPath(arg);
            EngineHost.StartRecording(path);
            _recording = path;
            Console.WriteLine("  recording to " + path);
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
