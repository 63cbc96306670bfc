// Stand-in for the Unity engine: Application, Debug, Input/Cursor/Screen state that a host or a
// test sets, SystemInfo (no graphics device; the machine's OS, CPU and memory), QualitySettings,
// Display, Resources and JsonUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer = 13 }

    public static class Application
    {
        internal static string[] s_CommandLine;
        internal static bool s_QuitRequested;
        internal static int s_ExitCode;
        private static string s_PersistentDataPath, s_TemporaryCachePath;

        internal static string[] CommandLine => s_CommandLine ?? Environment.GetCommandLineArgs();

        public static bool isBatchMode => CommandLine.Any(a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool isFocused { get; internal set; } = true;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static string productName => "forever";
        public static string companyName => "DefaultCompany";
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>~/.config/unity3d/Company/Product as on a Linux player; a host may point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get => s_PersistentDataPath ??= Ensure(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", companyName, productName));
            set => s_PersistentDataPath = Ensure(value);
        }

        public static string temporaryCachePath
        {
            get => s_TemporaryCachePath ??= Ensure(Path.Combine(Path.GetTempPath(), companyName, productName));
            set => s_TemporaryCachePath = Ensure(value);
        }

        private static string Ensure(string directory)
        {
            Directory.CreateDirectory(directory);
            return directory;
        }

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug message, raised on the thread that logged it.</summary>
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>A null stack trace is taken from the logging call, only when someone listens.</summary>
        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceivedThreaded?.Invoke(condition, stackTrace ?? Environment.StackTrace, type);

        public static void Quit() => Quit(0);

        /// <summary>Asks the wantsToQuit handlers; unless one refuses, the player quits at the end of the frame.</summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(h => !h())) return;
            s_QuitRequested = true;
            s_ExitCode = exitCode;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    /// <summary>Writes to the console, or to the file named by -logFile as a Unity player does.</summary>
    public static class Debug
    {
        private static readonly object s_Lock = new object();
        private static TextWriter s_Writer;

        public static bool isDebugBuild => false;

        private static TextWriter Writer
        {
            get
            {
                if (s_Writer != null) return s_Writer;
                var args = Application.CommandLine;
                int i = Array.FindIndex(args, a => string.Equals(a, "-logFile", StringComparison.OrdinalIgnoreCase));
                string file = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
                s_Writer = file == null || file == "-" ? Console.Out : new StreamWriter(file, true) { AutoFlush = true };
                return s_Writer;
            }
        }

        private static void Write(string text, LogType type, string stackTrace = null)
        {
            lock (s_Lock) Writer.WriteLine(text);
            Application.RaiseLog(text, stackTrace, type);
        }

        public static void Log(object message) => Write(message?.ToString() ?? "Null", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(message?.ToString() ?? "Null", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(exception.ToString(), LogType.Exception, exception.StackTrace ?? "");
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>Keyboard and mouse state. A host or a test sets it (SetKey, mousePosition ...) before a frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        /// <summary>Presses or releases a key (or KeyCode.Mouse0..6); down/up hold for the coming frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_Held.Add(key)) s_Down.Add(key);
            else if (!held && s_Held.Remove(key)) s_Up.Add(key);
        }

        public static void SetAxis(string axisName, float value) => s_Axes[axisName] = value;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => s_Axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        /// <summary>IMGUI measures from the top-left corner, Input from the bottom-left.</summary>
        internal static Vector2 GuiMousePosition => new Vector2(mousePosition.x, Screen.height - mousePosition.y);

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
    }

    /// <summary>A headless player: no graphics device, so GPU work switches itself off.</summary>
    public static class SystemInfo
    {
        /// <summary>A host or a test may name a device so that the GPU paths run; they still draw nothing.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int processorCount => Environment.ProcessorCount;
        public static bool supportsInstancing => false;
        /// <summary>The null device has no memory of its own.</summary>
        public static int graphicsMemorySize => 0;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        /// <summary>The model name Linux gives in /proc/cpuinfo, else the architecture.</summary>
        public static string processorType => CpuInfo("model name") ?? RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>MHz of the first core from /proc/cpuinfo; 0 where it is not known, as in Unity.</summary>
        public static int processorFrequency => double.TryParse(CpuInfo("cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz) ? (int)mhz : 0;
        /// <summary>MB of memory, as much as the runtime sees it may use.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576);

        private static string CpuInfo(string field)
        {
            if (!File.Exists("/proc/cpuinfo")) return null;
            string line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith(field, StringComparison.Ordinal));
            int colon = line?.IndexOf(':') ?? -1;
            return colon < 0 ? null : line.Substring(colon + 1).Trim();
        }
    }

    public static class QualitySettings
    {
        private static int s_Level = 2;

        public static int vSyncCount { get; set; } = 1;
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }

    /// <summary>
    /// Assets are the files in Resources/ next to the program, found by path with any extension:
    /// a text file (.txt, .json, .bytes ...) is a TextAsset; the art is not in the tree, so a
    /// placeholder file of a shader, material or audio clip loads as a blank asset of that type (a
    /// WAV placeholder gives the clip its length). Anything else loads as null.
    /// </summary>
    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".html", ".md" };

        public static T Load<T>(string path) where T : Object
        {
            var full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            var directory = Path.GetDirectoryName(full);
            var file = Directory.Exists(directory) ? Directory.GetFiles(directory, Path.GetFileName(full) + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
            if (file == null) return null;
            bool text = s_TextExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());
            Object asset = typeof(T) == typeof(TextAsset) || typeof(T) == typeof(Object) ? (text ? new TextAsset(File.ReadAllText(file)) : null)
                : text ? null
                : typeof(T) == typeof(Shader) ? new Shader()
                : typeof(T) == typeof(Material) ? new Material(Shader.Find("Standard"))
                : typeof(T) == typeof(AudioClip) ? new AudioClip { length = AudioClip.WavSeconds(File.ReadAllBytes(file)) }
                : null;
            if (asset != null) asset.name = Path.GetFileName(path);
            return asset as T;
        }
    }
}

namespace UnityEngine.Networking
{
    // The client imports this namespace but uses none of its types.
    internal static class NamespaceAnchor { }
}
