// SKELETON
using System.Collections.Generic;
using forever.RuntimeSupport;
using UnityEngine;

public class ServerPerfPanel : MonoBehaviour
{
    public static bool IsVisible { get; private set; }
    public static int SamplesReceived { get; private set; }
    public static IReadOnlyDictionary<string, string> Status { get; private set; } = new Dictionary<string, string>();
    public static bool StatusIsStale => true;
    public static string SimulationSpeedText => "";
    public sealed class ProcessTable { public List<KeyValuePair<string, double>> Rows; }
    public ProcessTable ProcessSnapshot { get; private set; }
    public static string StatusValue(string key) => "";
    public static void Receive(byte[] payload) { }
    public void SetVisible(bool visible) { }
}
