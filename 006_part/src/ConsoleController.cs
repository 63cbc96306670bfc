// SKELETON
using System.Collections.Generic;
using forever.Networking.CrazyTypes;
using UnityEngine;

public class ConsoleController : MonoBehaviour
{
    public static readonly List<string> consoleLog = new List<string>();
    public static bool IsOpen { get; private set; }
    public static void AddCommand(ConsoleCommand<int, int> command) { }
    public static void ClosePanel() { }
}
