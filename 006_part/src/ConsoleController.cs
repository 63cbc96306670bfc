using System;
using System.Collections.Generic;
using System.Globalization;
using forever.Networking.CrazyTypes;
using UnityEngine;

/// <summary>
/// The developer console on the console key (F12): its log and one input line. A line names a
/// registered command and its two whole-number arguments; Enter runs it, and a line that names no
/// command or has other arguments is refused in the log with the command's usage. F12 or Escape
/// closes it again. The commands outlive reconnects (GameClient adds them at its first Connect,
/// before Play), so the console has its own hidden host like ClientFunctionKeys.
/// </summary>
public class ConsoleController : MonoBehaviour
{
    private const string InputControl = "ConsoleInput";
    private const int MaxLog = 100;
    public static readonly List<string> consoleLog = new List<string>();
    private static readonly Dictionary<string, ConsoleCommand<int, int>> commands
        = new Dictionary<string, ConsoleCommand<int, int>>(StringComparer.OrdinalIgnoreCase);
    private static CursorLockMode previousLock;
    private static bool previousVisible;
    private static string line = "";
    private static bool focusInput;
    private static Vector2 scroll;

    public static bool IsOpen { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        GameObject host = new GameObject(nameof(ConsoleController));
        DontDestroyOnLoad(host);
        host.AddComponent<ConsoleController>();
    }

    /// <summary>A command of the same id replaces the earlier one.</summary>
    public static void AddCommand(ConsoleCommand<int, int> command) => commands[command.Id] = command;

    public static void ClosePanel()
    {
        // Returns early when already closed, so the cursor is restored only once per opening.
        if (!IsOpen) return;
        IsOpen = false;
        GUIUtility.keyboardControl = 0;
        ClientWindowLayout.Release("console");
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        ClientInputFocus.ConsumeGameplayFrame();
    }

    private void Update()
    {
        KeyCode key = KeyBindings.Get("console");
        if (!ClientFunctionKeys.GetKeyDown(key)) return;
        if (IsOpen) ClosePanel();
        else if (ClientInputFocus.CanUseShortcut(key)) Open();
    }

    private static void Open()
    {
        ClientInputFocus.PrepareModalSwitch(true);
        previousLock = Cursor.lockState;
        previousVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        line = "";
        focusInput = true;
        // Scrolled to the newest lines.
        scroll = new Vector2(0f, float.MaxValue);
        IsOpen = true;
    }

    private void OnGUI()
    {
        if (!IsOpen) return;
        var current = Event.current;
        if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
        {
            current.Use();
            ClosePanel();
            return;
        }
        if (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter))
        {
            // Consumed so the Enter reaches neither the chat nor another control.
            current.Use();
            Run(line);
            line = "";
            scroll = new Vector2(0f, float.MaxValue);
        }
        var rect = ClientWindowLayout.Apply("console",
            new Rect(10f, 10f, Mathf.Min(700f, Screen.width - 20f), 300f), new Vector2(300f, 160f));
        UiTheme.DrawPanel(rect, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rect.x + 8f, rect.y + 2f, rect.width - 16f, 20f), Localization.Ui("console"));
        GUILayout.BeginArea(new Rect(rect.x + 8f, rect.y + 24f, rect.width - 16f, rect.height - 58f));
        scroll = GUILayout.BeginScrollView(scroll);
        foreach (var entry in consoleLog) GUILayout.Label(entry);
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        GUI.SetNextControlName(InputControl);
        line = GUI.TextField(new Rect(rect.x + 8f, rect.yMax - 30f, rect.width - 32f, 22f), line, 200, GUI.skin.textField);
        // Focus is requested once, after the named field has been drawn this pass.
        if (focusInput) { GUI.FocusControl(InputControl); focusInput = false; }
        ClientWindowLayout.DrawGrip(rect);
    }

    /// <summary>Runs "id first second"; a blank line does nothing.</summary>
    private static void Run(string text)
    {
        var parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        Log("> " + string.Join(" ", parts));
        if (!commands.TryGetValue(parts[0], out var command))
        {
            Log(string.Format(Localization.Ui("console_unknown_command"), parts[0]));
            return;
        }
        if (parts.Length != 3
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int first)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int second))
        {
            Log(string.Format(Localization.Ui("console_usage"), command.Format));
            return;
        }
        command.Invoke(first, second);
    }

    /// <summary>The log keeps its newest MaxLog lines.</summary>
    private static void Log(string entry)
    {
        consoleLog.Add(entry);
        if (consoleLog.Count > MaxLog) consoleLog.RemoveRange(0, consoleLog.Count - MaxLog);
    }
}
