using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using forever.RuntimeSupport;

/// <summary>
/// Takes client screen shots with the arguments -screenshotDir &lt;dir&gt; [-screenshotEvery &lt;s&gt;].
/// Runs only with an explicit argument, file names with a running number, batch mode stays silent.
/// </summary>
public sealed class ClientScreenshotter : MonoBehaviour
{
    string directory;
    float interval = 15f;
    float next;
    int index;
    static ClientScreenshotter instance;

    [RuntimeInitializeOnLoadMethod]
    static void Bootstrap()
    {
        var args = Environment.GetCommandLineArgs();
        var dir = RuntimePaths.Option(args, "-screenshotDir");
        // Without -screenshotDir, or in batch mode, no component exists and CaptureNow stays a
        // no-op.
        if (string.IsNullOrEmpty(dir) || Application.isBatchMode) return;
        var go = new GameObject("ClientScreenshotter");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var shotter = go.AddComponent<ClientScreenshotter>();
        instance = shotter;
        shotter.directory = Path.GetFullPath(dir);
        // An unparsable value or one below 0.1 s keeps the 15 s default. Invariant culture means
        // "2.5" is read the same everywhere.
        float parsed;
        // Invariant parsing, independent of the system culture.
        if (float.TryParse(RuntimePaths.Option(args, "-screenshotEvery"), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            && parsed >= 0.1f) shotter.interval = parsed;
        Directory.CreateDirectory(shotter.directory);
        // The first shot comes one interval after start, not at once.
        shotter.next = Time.realtimeSinceStartup + shotter.interval;
    }

    /// <summary>
    /// Takes one picture at the next frame instead of waiting for the next timed capture.
    /// No-op without -screenshotDir. Main thread only, like Update.
    /// </summary>
    public static void CaptureNow()
    {
        // Zero is always below realtimeSinceStartup, so the next Update captures.
        if (instance != null) instance.next = 0f;
    }

    void Update()
    {
        if (Time.realtimeSinceStartup < next) return;
        // The next shot is scheduled from now, not from the missed target, so slow frames do not
        // cause a burst of catch-up shots.
        next = Time.realtimeSinceStartup + interval;
        // The numbering restarts each run (shot_000.png, shot_001.png …), so older files in the
        // same directory are overwritten. Past 999 the names widen to four digits.
        StartCoroutine(Capture(Path.Combine(directory, $"shot_{index++:D3}.png")));
    }

    static IEnumerator Capture(string file)
    {
        // ReadPixels must wait until the frame is fully rendered, or it captures an incomplete
        // image.
        yield return new WaitForEndOfFrame();
        var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        shot.Apply();
        File.WriteAllBytes(file, shot.EncodeToPNG());
        // The texture is destroyed so that each shot does not leave a screen-sized texture behind.
        UnityEngine.Object.Destroy(shot);
        Debug.Log("[ClientScreenshotter] " + file);
    }
}
