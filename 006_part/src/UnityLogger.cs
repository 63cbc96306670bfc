using System;

namespace forever.UnityLogger
{
    /// <summary>
    /// The client's log: every line goes to UnityEngine.Debug (the player log). Verbose lines are
    /// written only while LogVerbose is set.
    /// </summary>
    public static class UnityLogger
    {
        public static bool LogVerbose { get; set; }

        public static void Verbose(string message)
        {
            if (LogVerbose) UnityEngine.Debug.Log(message);
        }

        public static void Info(string message) => UnityEngine.Debug.Log(message);

        public static void Warn(string message) => UnityEngine.Debug.LogWarning(message);

        public static void Error(string message) => UnityEngine.Debug.LogError(message);

        public static void Exception(Exception exception, UnityEngine.Object context = null) => UnityEngine.Debug.LogException(exception);
    }
}
