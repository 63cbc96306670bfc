// SKELETON
using System;
using UnityEngine;

public class FeedbackHistoryPanel : MonoBehaviour
{
    public static bool IsOpen { get; private set; }
    public static bool Loaded { get; private set; }
    public static bool Pending { get; private set; }
    public static string ErrorCode { get; private set; }
    public static int EntryCount => 0;
    public static void Open() { }
    public static void Close() { }
    public static bool ContainsReport(Guid id) => false;
    public static void Receive(byte[] payload) { }
}
