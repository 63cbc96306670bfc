// SKELETON
using System;
using UnityEngine;

public class FeedbackPanel : MonoBehaviour
{
    public static bool IsOpen { get; private set; }
    public static Guid LastId { get; private set; }
    public static bool LastStored { get; private set; }
    public static void Open() { }
    public static void Receive(byte[] payload) { }
    public static void SubmitAutomation(string text) { }
    public static bool DraftMatches(string subject, string body) => false;
}
