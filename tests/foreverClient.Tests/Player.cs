using System.Diagnostics;
using System.Text;

namespace forever.Client.Tests;

/// <summary>
/// The client as a user starts it: the player runner (stubs/UnityPlayer) as a child process with its
/// own home folder, driven through its input commands; the log is collected line by line.
/// </summary>
public sealed class Player : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new();
    public string Home { get; }

    /// <summary>The player runner's folder, beside the client's Resources.</summary>
    private static readonly string Runner = Path.Combine(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..")),
        "stubs/UnityPlayer/bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net10.0");
    private static readonly Lazy<Newtonsoft.Json.Linq.JObject> Texts = new(() =>
        Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Runner, "Resources/Localization/de.json"))));

    public Player(params string[] arguments) : this(true, arguments) { }

    /// <summary>Without batch mode the client also runs what batch mode leaves out (the globe, screenshots).</summary>
    public Player(bool batchMode, params string[] arguments)
    {
        Home = Directory.CreateTempSubdirectory("forever-client-").FullName;
        var start = new ProcessStartInfo(Path.Combine(Runner, "UnityPlayer"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var argument in (batchMode ? new[] { "-batchmode" } : Array.Empty<string>()).Concat(new[] { "-logFile", "-" }).Concat(arguments))
            start.ArgumentList.Add(argument);
        start.Environment["HOME"] = Home;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local/share");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Send(string command) => process.StandardInput.WriteLine(command);

    /// <summary>Sends commands a few frames apart, as a user clicks and types one thing after another.</summary>
    public void Do(params string[] commands)
    {
        foreach (var command in commands)
        {
            Send(command);
            Thread.Sleep(300);
        }
    }

    /// <summary>The IMGUI texts of the last frame that contain the text, joined by newlines.</summary>
    public string Screen(string text)
    {
        int from = LineCount;
        Send("screen " + text);
        WaitFor("[Player] screen end", 20, from);
        lock (lines)
            return string.Join("\n", lines.Skip(from).Where(l => l.StartsWith("[Player] screen: ", StringComparison.Ordinal)).Select(l => l.Substring(17)));
    }

    /// <summary>The text the client shows for a UI key (German, as Localization.Ui gives it; the key itself when missing).</summary>
    public static string Ui(string key) => Text("ui", key);

    /// <summary>The client's text for a key of a section of its table (the key itself when missing).</summary>
    public static string Text(string section, string key)
        => (Texts.Value[section] as Newtonsoft.Json.Linq.JObject)?.Properties()
            .FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))?.Value.ToString() ?? key;

    /// <summary>The first log line from index <paramref name="from"/> on that contains the text; fails after the timeout.</summary>
    public string WaitFor(string text, int seconds = 60, int from = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (lines)
                for (int i = from; i < lines.Count; i++)
                    if (lines[i].Contains(text, StringComparison.Ordinal)) return lines[i];
            if (process.HasExited) break;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"'{text}' not logged. Log:\n{Log}");
    }

    /// <summary>Shows an object's texts and returns the logged line.</summary>
    public string Show(string name)
    {
        int from = LineCount;
        Send("show " + name);
        return WaitFor("[Player] " + name + ":", 20, from);
    }

    public int LineCount { get { lock (lines) return lines.Count; } }

    public string Log { get { lock (lines) return string.Join("\n", lines); } }

    public int WaitForExit(int seconds = 60)
    {
        if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException("player did not exit. Log:\n" + Log);
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
        process.Dispose();
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
