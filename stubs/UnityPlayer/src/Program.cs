// Stands in for the Unity player: loads the client's script assemblies, boots them on the engine
// stand-in with the command line as Unity passes it (-batchmode, -logFile, the client's own options),
// loads the StartUp scene and runs frames at the target frame rate until the client quits.
// Standard input stands in for the keyboard and mouse of the player window (a -nographics player,
// such as a bot the client starts, has no window and reads none), one command a line:
//   type <object> <text>   sets the text of the InputField on the named object
//   text <text>            types into the focused IMGUI text field, else the next one drawn
//   focus <control>        gives the keyboard to the IMGUI control of that name (a click into a field)
//   slide <value> <label>  drags the IMGUI slider drawn under the text starting with the label to the value
//   mouse <x> <y>          moves the pointer to the screen position (pixels, origin bottom left)
//   click <name>           clicks the uGUI Button on the named object, else the IMGUI button with that text
//   key <KeyCode>          presses and releases a key (one frame down)
//   hold <KeyCode> / release <KeyCode>
//   axis <name> <value>    sets an input axis (Horizontal, Vertical, Mouse X ...)
//   show <object>          writes the texts shown on the named object and its children to the log
//   screen [text]          writes the IMGUI texts of the last frame (those containing the text) to the log
//   where <object>         writes the named object's planet position to the log
//   quit                   asks the client to quit (Application.Quit)
using System;
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Threading;
using forever.Terrain.Unity;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();

    private static int Main(string[] args)
    {
        // Unity passes the player's command line with the program first, as GetCommandLineArgs does.
        Scenes.Register();
        Engine.Boot(Environment.GetCommandLineArgs(), "StartUp", typeof(ClientUpdateLoop).Assembly);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; commands.Enqueue("quit"); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => commands.Enqueue("quit");
        if (!args.Contains("-nographics")) new Thread(ReadInput) { IsBackground = true, Name = "PlayerInput" }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        var release = new System.Collections.Generic.List<KeyCode>();
        while (!Engine.HasQuit)
        {
            bool released = release.Count > 0;
            foreach (var key in release) Release(key);
            release.Clear();
            // One command a frame, and none in the frame a pressed key goes up, as a player's hands act one thing
            // after another: a long frame does not merge a held key, the key pressed with it and its release into
            // one, and what follows a key sees what the key did.
            if (!released && commands.TryDequeue(out var line)) Run(line, release);
            double now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)Math.Max(now - last, 1e-4));
            last = now;
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double wait = 1.0 / fps - (clock.Elapsed.TotalSeconds - now);
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        return Engine.ExitCode;
    }

    /// <summary>A key goes up: the legacy input and the IMGUI event, as the window reports it.</summary>
    private static void Release(KeyCode key)
    {
        Input.SetKey(key, false);
        Engine.PostGuiEvent(new Event { type = EventType.KeyUp, keyCode = key });
    }

    private static void ReadInput()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
            if (line.Trim().Length > 0) commands.Enqueue(line.Trim());
    }

    private static void Run(string line, System.Collections.Generic.List<KeyCode> release)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts[0], name = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2] : "";
        switch (verb)
        {
            case "type":
                var field = GameObject.Find(name)?.GetComponent<InputField>();
                if (field != null) field.text = rest;
                else Debug.LogWarning("[Player] no input field " + name);
                break;
            case "text":
                Engine.TypeText(line.Substring(line.IndexOf(' ') + 1));
                break;
            case "focus":
                GUI.FocusControl(name);
                break;
            case "slide":
            case "mouse":
                var numbers = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (numbers.Length < 3 || !float.TryParse(numbers[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var first))
                { Debug.LogWarning("[Player] " + verb + ": numbers expected"); break; }
                if (verb == "slide") Engine.Slide(string.Join(" ", numbers.Skip(2)), first);
                else if (float.TryParse(numbers[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var second))
                    Input.mousePosition = new Vector3(first, second, 0f);
                break;
            case "click":
                var button = GameObject.Find(name)?.GetComponent<Button>();
                if (button != null) button.onClick.Invoke();
                else Engine.ClickButton(line.Substring(line.IndexOf(' ') + 1));
                break;
            case "key":
            case "hold":
            case "release":
                if (!Enum.TryParse(name, true, out KeyCode key)) { Debug.LogWarning("[Player] unknown key " + name); break; }
                if (verb == "release") { Release(key); break; }
                Input.SetKey(key, true);
                Engine.PostGuiEvent(new Event { type = EventType.KeyDown, keyCode = key });
                if (verb == "key") release.Add(key);
                break;
            case "axis":
                if (float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    Input.SetAxis(name, value);
                break;
            case "show":
                var shown = GameObject.Find(name);
                Debug.Log("[Player] " + name + ": " + (shown == null ? "(not shown)"
                    : string.Join(" | ", shown.GetComponentsInChildren<Text>().Select(t => t.text.Replace("\n", " / ")).Where(t => t.Length > 0))));
                break;
            case "screen":
                foreach (var text in Engine.ScreenText.Where(t => t.Contains(name + (rest.Length > 0 ? " " + rest : ""), StringComparison.Ordinal)))
                    Debug.Log("[Player] screen: " + text.Replace("\n", " / "));
                Debug.Log("[Player] screen end");
                break;
            case "where":
                var found = GameObject.Find(name);
                var at = found == null ? default : FloatingOrigin.ToWorld(found.transform.position);
                Debug.Log("[Player] " + name + " at " + (found == null ? "(not shown)"
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", at.X, at.Y, at.Z)));
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Debug.LogWarning("[Player] unknown command " + verb);
                break;
        }
    }
}
