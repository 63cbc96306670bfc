// SKELETON
using System.Collections.Generic;
using forever.Networking.NetworkPacket;
using UnityEngine;

public sealed partial class ClientTestAutomation : MonoBehaviour
{
    public static float OverrideForward(float value) => value;
    public static float OverrideRight(float value) => value;
    public static Quaternion OverrideCameraRotation(Quaternion value) => value;
    public static bool ConsumeJump() => false;
    public static bool FlightAscentRequested => false;
    private static int ExpectedBots => 0;
    private float FramePercentile(float p) => 0f;
    private static float FramePercentile(List<float> values, float p) => 0f;
    private static bool IsBusinessCentralStep(Step step) => false;
    private bool WriteNpcTrace(out string path) { path = ""; return false; }
    private static bool IsReplyKeyCharacter(char c) => false;
    private void ReceiveLiveHarvest(NetworkPacket packet, InputClient input) { }
}
