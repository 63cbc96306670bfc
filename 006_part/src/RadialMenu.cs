// SKELETON
using System;
using UnityEngine;

public class RadialMenu : MonoBehaviour
{
    public static bool ShowMenu { get; private set; }
    public static int CreateRing(int parent, float radius) => 0;
    public static void AddMenuItem(int ring, string label, Action action) { }
    public static void SetActiveRing(int ring) { }
    public static void Close() { }
}
