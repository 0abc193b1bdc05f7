// The host driver: does what the game and BepInEx would do (loads the plugins, builds the scene, runs its frames)
// and takes a player's input from standard input, one command a line. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BetterPortal;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        const string Help = @"Commands (a path is object names joined by '>', each found below the one before; #N is the N-th active child):
  settings                  open Settings from the main menu
  show [PATH]               the active objects under PATH (default: the Settings screen) as a player sees them
  click PATH                click an object
  hover [PATH]              move the pointer onto an object (nothing: off everything)
  type PATH TEXT            click a text field and type TEXT into it (replacing its text)
  submit PATH TEXT          type, then press Enter
  pick PATH OPTION          pick a dropdown option by its text or number
  drag PATH VALUE           drag a slider to VALUE and let go
  press KEY | release KEY   hold or let go of a key (KeyCode names: Escape, Return, F5, LeftShift, A...)
  key KEY                   press and release a key
  gamepad on|off            switch the gamepad on or off
  language NAME             switch the game's language (English, Japanese)
  portal [TAG]              place a portal with that tag (none: no tag)
  portals                   list the portals with their tags and destination tags
  use N | dest N            the plain interaction of portal N (its tag) or its destination interaction
  step [N] | wait SECONDS   run frames, or let time pass
  config | log | help | quit";

        /// <summary>
        /// Holds every Unity log message in arrival order; _logShown counts how many of them
        /// PrintNewLog has already written.
        /// </summary>
        static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Holds portals placed by the portal command; a portal's number in the commands is its
        /// index here, counting from 0.
        /// </summary>
        static readonly List<TeleportWorld> Portals = new List<TeleportWorld>();
        /// <summary>
        /// This is the example plugin's config file path, read back by the config command.
        /// </summary>
        static string _configFile;
        static int _logShown;

        public static void Main(string[] args)
        {
            // The config folder is a fresh one unless one is named, so an earlier run's settings apply only on request.
            Paths.ConfigPath = args.Length > 0 ? Path.GetFullPath(args[0])
                : Path.Combine(Path.GetTempPath(), "modutils-example-" + Guid.NewGuid().ToString("N"), "config");
            // Subscribed before any plugin loads, so messages logged while loading also land in
            // Log.
            Application.logMessageReceived += (message, _, type) => Log.Add(type + ": " + message);

            GameScene.Load();
            var example = Chainloader.LoadPlugin(typeof(ExamplePlugin));
            Chainloader.LoadPlugin(typeof(BetterPortalPlugin));
            _configFile = example.Config.ConfigFilePath;
            // One frame runs before the prompt, and PrintNewLog then shows whatever loading
            // logged.
            Engine.Step();
            Console.WriteLine($"Main menu. Plugins loaded; config folder {Paths.ConfigPath}. Type help for the commands.");
            PrintNewLog();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = Split(line);
                // Blank lines and lines starting with # are skipped without an echo, so a script
                // fed through standard input can carry comments.
                if (words.Count == 0 || words[0].StartsWith("#", StringComparison.Ordinal)) continue;
                if (words[0] == "quit" || words[0] == "exit") break;
                // The command is echoed, so output from a piped script shows which line produced
                // it.
                Console.WriteLine("> " + line.Trim());
                // Any exception from a command is printed and the loop goes on with the next line;
                // examples are a missing argument, an unparsable number, an out-of-range portal
                // index or an unknown key name.
                try
                {
                    Run(words[0], words.Skip(1).ToList());
                }
                catch (Exception error)
                {
                    Console.WriteLine("error: " + error.Message);
                }
                PrintNewLog();
            }
        }

        static void Run(string command, List<string> args)
        {
            // Reads argument i, or throws an ArgumentException that Main prints when the line is
            // too short.
            string Arg(int i) => i < args.Count ? args[i] : throw new ArgumentException("missing argument; see help");
            switch (command)
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "settings":
                    FejdStartup.instance.OnButtonSettings();
                    Engine.Step();
                    Console.WriteLine(Settings.instance ? "Settings opened." : "Settings did not open.");
                    break;
                case "show":
                    // With no path, this shows the Settings screen if there is one; a missing or
                    // destroyed Unity object tests as false, giving the error below.
                    var root = args.Count > 0 ? Find(Arg(0)) : Settings.instance ? Settings.instance.gameObject : null;
                    if (root == null) throw new ArgumentException("nothing to show: open settings or name a path");
                    Show(root.transform, 0);
                    break;
                case "click":
                    var clicked = Find(Arg(0));
                    Engine.Click(clicked);
                    Engine.Step();
                    Console.WriteLine("Clicked " + clicked.name + ".");
                    break;
                case "hover":
                    Engine.Hover(args.Count > 0 ? Find(Arg(0)) : null);
                    Engine.Step();
                    Console.WriteLine(args.Count > 0 ? "Pointer on " + Arg(0) + "." : "Pointer off.");
                    break;
                case "type":
                case "submit":
                    // The field is searched in the object and its children, so a path may name the
                    // row that holds it. The click comes first so the field has focus when its
                    // text is replaced. The words after the path are joined by single spaces.
                    var field = Find(Arg(0)).GetComponentInChildren<TMP_InputField>() ?? throw new ArgumentException("no text field there");
                    Engine.Click(field.gameObject);
                    Engine.Step();
                    field.text = string.Join(" ", args.Skip(1));
                    Engine.Step();
                    if (command == "submit") PressAndRelease(KeyCode.Return);
                    Console.WriteLine($"Typed \"{string.Join(" ", args.Skip(1))}\"{(command == "submit" ? " and pressed Enter" : "")}.");
                    break;
                case "pick":
                    var dropdown = Find(Arg(0)).GetComponentInChildren<TMP_Dropdown>() ?? throw new ArgumentException("no dropdown there");
                    // A number picks by zero-based index and wins over text, so an option whose
                    // text is a number is reached only by its index. Otherwise the remaining words
                    // are matched against the option texts ignoring case; no match gives -1, which
                    // is refused below.
                    var option = int.TryParse(Arg(1), out var number) ? number
                        : dropdown.options.FindIndex(x => string.Equals(x.text, string.Join(" ", args.Skip(1)), StringComparison.OrdinalIgnoreCase));
                    if (option < 0 || option >= dropdown.options.Count) throw new ArgumentException("no such option");
                    Engine.Click(dropdown.gameObject);
                    dropdown.value = option;
                    Engine.Step();
                    Console.WriteLine("Picked " + dropdown.options[option].text + ".");
                    break;
                case "drag":
                    var slider = Find(Arg(0)).GetComponentInChildren<Slider>() ?? throw new ArgumentException("no slider there");
                    // Pointer down, new value, pointer up, with a frame after each, so the slider
                    // goes through the press, change and release of a player's drag. Unity's
                    // Slider keeps its value within its limits, so the echo shows the value
                    // actually taken.
                    Engine.PointerDown(slider.gameObject);
                    Engine.Step();
                    slider.value = float.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture);
                    Engine.Step();
                    Engine.PointerUp(slider.gameObject);
                    Engine.Step();
                    Console.WriteLine("Dragged the slider to " + slider.value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                    break;
                case "press":
                    Engine.Press(ParseKey(Arg(0)));
                    Engine.Step();
                    Console.WriteLine("Holding " + Arg(0) + ".");
                    break;
                case "release":
                    Engine.Release(ParseKey(Arg(0)));
                    Engine.Step();
                    Console.WriteLine("Let go of " + Arg(0) + ".");
                    break;
                case "key":
                    PressAndRelease(ParseKey(Arg(0)));
                    Console.WriteLine("Pressed " + Arg(0) + ".");
                    break;
                case "gamepad":
                    // Any word other than on switches the gamepad off.
                    ZInput.SetGamepadActive(Arg(0) == "on");
                    Engine.Step();
                    Console.WriteLine("Gamepad " + (ZInput.IsGamepadActive() ? "on." : "off."));
                    break;
                case "language":
                    Localization.instance.SetLanguage(Arg(0));
                    Engine.Step();
                    Console.WriteLine("Language: " + Localization.instance.GetSelectedLanguage() + ".");
                    break;
                case "portal":
                    Portals.Add(GameScene.PlacePortal(string.Join(" ", args)));
                    Engine.Step();
                    Console.WriteLine($"Placed portal {Portals.Count - 1} with tag \"{string.Join(" ", args)}\".");
                    break;
                case "portals":
                    for (var i = 0; i < Portals.Count; i++)
                        Console.WriteLine($"  portal {i}: tag \"{Portals[i].GetText()}\", destination \"{new TeleportWorldExtension(Portals[i]).GetText()}\"");
                    break;
                case "use":
                case "dest":
                    var portal = Portals[int.Parse(Arg(0))];
                    // The last argument is true only for dest, which selects the destination
                    // interaction; the outcome is then read off the TextInput dialog.
                    portal.Interact(null, false, command == "dest");
                    Engine.Step();
                    Console.WriteLine(TextInput.instance.m_panel.activeSelf
                        ? $"Dialog open: \"{TextInput.instance.m_inputField.text}\"."
                        : "No dialog opened.");
                    break;
                case "step":
                    // Without a count, one frame runs; Time.frameCount shows where the scene now
                    // stands.
                    Engine.Step(args.Count > 0 ? int.Parse(Arg(0)) : 1);
                    Console.WriteLine("Frame " + Time.frameCount + ".");
                    break;
                case "wait":
                    Engine.Wait(float.Parse(Arg(0), System.Globalization.CultureInfo.InvariantCulture));
                    Console.WriteLine("Time " + Time.unscaledTime.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s.");
                    break;
                case "config":
                    // Reads the file from disk, so it shows what was last written there.
                    Console.WriteLine(File.Exists(_configFile) ? File.ReadAllText(_configFile) : "(no config file yet)");
                    break;
                case "log":
                    // Prints the whole log again, unlike PrintNewLog, which prints only entries
                    // not yet shown.
                    Log.ForEach(x => Console.WriteLine("  " + x));
                    break;
                default:
                    throw new ArgumentException("unknown command " + command + "; see help");
            }
        }

        /// <summary>
        /// A frame runs after the press and another after the release, so key-down and key-up fall
        /// in separate frames.
        /// </summary>
        static void PressAndRelease(KeyCode key)
        {
            Engine.Press(key);
            Engine.Step();
            Engine.Release(key);
            Engine.Step();
        }

        /// <summary>
        /// Names match KeyCode members ignoring case, so escape and Escape both work; an unknown
        /// name throws and Main prints the error.
        /// </summary>
        static KeyCode ParseKey(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        static void PrintNewLog()
        {
            // _logShown only grows, so each message is printed once however often this runs.
            for (; _logShown < Log.Count; _logShown++) Console.WriteLine("  log " + Log[_logShown]);
        }

        // Quoted words keep their spaces: type "Row:General/Greeting>Input" "Hi there".
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var quoted = false;
            // any marks that a word has begun, even an empty quoted one, so "" yields an empty
            // argument while a run of spaces yields none; only spaces separate words.
            var any = false;
            foreach (var c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            // An unclosed quote runs to the end of the line, and its text becomes the last word.
            if (any) words.Add(word.ToString());
            return words;
        }

        /// <summary>
        /// Walks the path one segment at a time, each search limited to what the previous segment
        /// found, and throws naming the first segment with no match. A name is searched breadth
        /// first starting from the found object itself, so repeating a name matches the same
        /// object. #N takes the N-th active child, from 0, of a single scope; on the first segment
        /// Single throws unless exactly one active scene root exists. For Settings&gt;#0, the
        /// nearest active Settings is found, then its first active child.
        /// </summary>
        internal static GameObject Find(string path)
        {
            IEnumerable<Transform> scope = SceneRoots();
            Transform found = null;
            foreach (var segment in path.Split('>').Select(x => x.Trim()))
            {
                found = segment.StartsWith("#", StringComparison.Ordinal)
                    ? ActiveChildren(scope.Single()).ElementAtOrDefault(int.Parse(segment.Substring(1)))
                    : scope.SelectMany(Descendants).FirstOrDefault(x => x.name == segment);
                if (found == null) throw new ArgumentException("no active object " + segment + " in " + path);
                scope = new[] { found };
            }
            return found.gameObject;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so only active top-level transforms
        /// are kept.
        /// </summary>
        static IEnumerable<Transform> SceneRoots() =>
            Resources.FindObjectsOfTypeAll<Transform>().Where(x => x.parent == null && x.gameObject.activeInHierarchy);

        /// <summary>
        /// Children come in sibling order; those whose own active flag is off are skipped, and with
        /// them everything below them in every caller.
        /// </summary>
        static IEnumerable<Transform> ActiveChildren(Transform parent) =>
            Enumerable.Range(0, parent.childCount).Select(parent.GetChild).Where(x => x.gameObject.activeSelf);

        // Breadth first, active objects only, so the nearest match wins.
        static IEnumerable<Transform> Descendants(Transform root)
        {
            // The root itself is yielded first, then each level of active children in sibling
            // order.
            var queue = new Queue<Transform>(new[] { root });
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                yield return current;
                foreach (var child in ActiveChildren(current)) queue.Enqueue(child);
            }
        }

        /// <summary>
        /// Prints the described objects as an indented tree. A child goes one step deeper only
        /// under a described parent, so plain containers vanish without adding indentation: for
        /// Canvas &gt; container &gt; Button, the button prints one step under the canvas.
        /// </summary>
        static void Show(Transform item, int depth)
        {
            var what = Describe(item.gameObject);
            if (what != null) Console.WriteLine(new string(' ', depth * 2) + item.name + what);
            foreach (var child in ActiveChildren(item)) Show(child, what != null ? depth + 1 : depth);
        }

        // What a player sees of an object; null for a plain container, which is left out.
        static string Describe(GameObject item)
        {
            // The checks below run in a fixed order and the first match decides, so a selectable
            // control is described before any text it carries.
            string Interactable(Selectable x) => x.IsInteractable() ? "" : " (not interactable)";
            var input = item.GetComponent<TMP_InputField>();
            if (input) return $" [text field \"{input.text}\"{(input.isFocused ? " focused" : "")}]{Interactable(input)}";
            var dropdown = item.GetComponent<TMP_Dropdown>();
            if (dropdown) return $" [dropdown \"{dropdown.captionText?.text}\" of {string.Join(" | ", dropdown.options.Select(x => x.text))}]{Interactable(dropdown)}";
            var slider = item.GetComponent<Slider>();
            if (slider) return $" [slider {slider.value} of {slider.minValue}..{slider.maxValue}]{Interactable(slider)}";
            var toggle = item.GetComponent<Toggle>();
            if (toggle) return $" [toggle {(toggle.isOn ? "on" : "off")}{Label(item)}]{Interactable(toggle)}";
            var button = item.GetComponent<Button>();
            if (button) return $" [button{Label(item)}]{Interactable(button)}";
            var text = item.GetComponent<TMP_Text>();
            // Text inside a control is left out because the control's own line already shows it;
            // empty text is left out too.
            if (text) return text.text.Length > 0 && !InControl(item) ? $" \"{text.text}\"" : null;
            var scroll = item.GetComponent<ScrollRect>();
            // Shows how far the content has moved up, with at most one decimal: 120 prints as 120
            // and 37.5 as 37.5.
            if (scroll && scroll.content) return $" [scrolled {scroll.content.anchoredPosition.y:0.#} down]";
            if (item.name == "selected") return " [selected]";
            var image = item.GetComponent<Image>();
            // Only images directly under an object named Swatch count as colour samples, printed
            // as RRGGBBAA hex.
            if (image && item.transform.parent.name == "Swatch") return $" [colour {ColorUtility.ToHtmlStringRGBA(image.color)}]";
            // Rows (names starting with Row:) and canvases print by name alone; any other object
            // gives null, and Show skips it.
            return item.name.StartsWith("Row:", StringComparison.Ordinal) || item.GetComponent<Canvas>() ? "" : null;
        }

        /// <summary>
        /// Gives the first text at or below the control, quoted; a missing or empty text gives
        /// nothing.
        /// </summary>
        static string Label(GameObject control)
        {
            var text = control.GetComponentInChildren<TMP_Text>();
            return text && text.text.Length > 0 ? $" \"{text.text}\"" : "";
        }

        /// <summary>
        /// True when a Selectable sits on the parent or any ancestor above it; the object itself is
        /// not checked, as Describe only asks this of objects that are not controls.
        /// </summary>
        static bool InControl(GameObject item) => item.transform.parent && item.transform.parent.GetComponentInParent<Selectable>();
    }
}
