using System;

namespace forever.RuntimeSupport;

/// <summary>The request identity of item transfers typed into the chat.</summary>
public static class ChatRequestIdentity
{
    /// <summary>
    /// A /give typed by a known player ends in a fresh request id unless it names one: the
    /// server otherwise derives the id from the command's words, and the same transfer typed
    /// twice in a session would count once. The chat line may start with "playerName: ". Any
    /// other text passes unchanged.
    /// </summary>
    public static string PrepareGive(string message, string playerName)
    {
        if (string.IsNullOrWhiteSpace(playerName) || string.IsNullOrWhiteSpace(message)) return message;
        string speaker = playerName + ": ";
        string[] args = (message.StartsWith(speaker, StringComparison.Ordinal) ? message.Substring(speaker.Length) : message)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length < 4 || !string.Equals(args[0], "/give", StringComparison.OrdinalIgnoreCase) || Guid.TryParse(args[^1], out _))
            return message;
        return message.TrimEnd() + " " + Guid.NewGuid().ToString("D");
    }
}
