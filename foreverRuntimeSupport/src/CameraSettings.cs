using System;

namespace forever.RuntimeSupport;

/// <summary>
/// The delayed third-person follow camera's ui settings: how far the character may move before
/// the camera follows (metres) and the follow and rotation delays and smoothing (seconds).
/// </summary>
public static class ThirdPersonCameraSettings
{
    public static readonly string[] Keys =
        { "cameraFollowDeadzone", "cameraFollowDelay", "cameraFollowSmoothTime", "cameraRotationDelay", "cameraRotationSmoothTime" };
    static readonly float[] Defaults = { .5f, .15f, .25f, .2f, .2f };
    static readonly float[] Maxima = { 3f, 2f, 2f, 2f, 2f };

    public static bool Contains(string key) => Array.IndexOf(Keys, key) >= 0;

    public static float Default(string key) => Defaults[IndexOf(key)];

    public static float Maximum(string key) => Maxima[IndexOf(key)];

    /// <summary>Finite and within 0..Maximum.</summary>
    public static bool IsValid(string key, float value) => Contains(key) && value >= 0f && value <= Maximum(key);

    static int IndexOf(string key) =>
        Contains(key) ? Array.IndexOf(Keys, key) : throw new ArgumentException("Unknown camera setting '" + key + "'.", nameof(key));
}

/// <summary>The ui camera preferences and the first/third-person toggle.</summary>
public static class ClientCameraPreferences
{
    public static bool IsValidSensitivity(float value) => value >= .1f && value <= 5f;

    public static bool IsValidMaxZoom(float value) => value >= 6f && value <= 100f;

    /// <summary>
    /// From third person to first (distance 0), remembering the distance left; from first person
    /// back to that distance, or the default when none is remembered, within the maximum.
    /// </summary>
    public static float ToggleDistance(float current, ref float previousThirdPerson, float defaultDistance, float maxDistance)
    {
        if (current > 0f)
        {
            previousThirdPerson = current;
            return 0f;
        }
        return Math.Min(previousThirdPerson > 0f ? previousThirdPerson : defaultDistance, maxDistance);
    }
}
