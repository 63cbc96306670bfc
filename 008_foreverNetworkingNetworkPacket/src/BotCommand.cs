/*
 * Builds, validates and encodes the bot-spawn and stop-all commands carried as UTF-8 text. Start
 * and StopAll are the lenient builders: they clamp numbers into range and scrub the issuer and
 * names through Clean. TryParse is strict instead and rejects any out-of-range or malformed field
 * rather than clamping it. It then rebuilds the command through Start, so parsed and locally built
 * commands get the same cleaning, and Serialize emits the shape that TryParse reads back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Bot-spawn command (PacketType.BotCommand).
    ///
    /// Wire: UTF-8 "start;count;profile;seconds;issuer;names" (names comma-separated,
    /// optional), or "stop;issuer".
    /// </summary>
    public sealed class BotCommand
    {
        public const int MaxCount = 20;
        public const int MinSeconds = 30;
        public const int MaxSeconds = 86400;
        public const int DefaultSeconds = 600;

        /// <summary>
        /// Only these strings count as profiles; Start falls back to "walk" for any other value and
        /// TryParse rejects it.
        /// </summary>
        public static readonly string[] Profiles =
            { "walk", "chat", "wood", "house", "e2e", "gather", "travel",
              "observe", "qabuild", "qainspect", "qawalk", "qasettle" };

        public bool Stop;
        public int Count;
        public string Profile = "walk";
        public int Seconds = DefaultSeconds;
        /// <summary>Untrusted; cleaned by Start/StopAll.</summary>
        public string Issuer = "";
        public string[] Names = Array.Empty<string>();

        public static bool IsProfile(string profile) =>
            profile != null && Profiles.Contains(profile);

        public static BotCommand Start(int count, string profile, int seconds,
            string issuer, string[] names = null)
        {
            // Clamping example: count 50 becomes 20, count 0 becomes 1, and seconds 10 becomes 30.
            var command = new BotCommand
            {
                Count = Math.Max(1, Math.Min(MaxCount, count)),
                Profile = IsProfile(profile) ? profile : "walk",
                Seconds = Math.Max(MinSeconds, Math.Min(MaxSeconds, seconds)),
                Issuer = Clean(issuer)
            };
            if (names != null)
            {
                // Names shorter than 3 characters after cleaning are dropped, duplicates are
                // compared ignoring case, and at most Count names are kept; for count 3 with "ab",
                // "Bob", "bob", "Eve" the result is "Bob", "Eve" and Count becomes 2.
                command.Names = names.Select(Clean).Where(n => n.Length >= 3)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(command.Count).ToArray();
                command.Count = Math.Max(1, command.Names.Length);
            }
            return command;
        }

        public static BotCommand StopAll(string issuer) =>
            new BotCommand { Stop = true, Issuer = Clean(issuer) };

        /// <summary>
        /// Clean keeps only letters, digits, '-' and '_', so the issuer and names can never contain
        /// ';' or ',' and shift fields. A start without names still ends in ';', which gives a
        /// sixth, empty field that TryParse treats as unnamed.
        /// </summary>
        public byte[] Serialize() => Encoding.UTF8.GetBytes(Stop
            ? "stop;" + Issuer
            : string.Join(";", new[] { "start",
                Count.ToString(CultureInfo.InvariantCulture), Profile,
                Seconds.ToString(CultureInfo.InvariantCulture), Issuer,
                string.Join(",", Names) }));

        public static bool TryParse(byte[] payload, out BotCommand command)
        {
            command = null;
            if (payload == null || payload.Length == 0 || payload.Length > 1024)
                return false;
            var fields = Encoding.UTF8.GetString(payload).Split(';');
            if (fields[0] == "stop" && fields.Length == 2)
            {
                command = StopAll(fields[1]);
                return true;
            }
            if (fields[0] != "start" || fields.Length != 5 && fields.Length != 6)
                return false;
            // NumberStyles.None refuses signs and spaces, so "+5" or " 5" fail.
            if (!int.TryParse(fields[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var count) || count < 1 || count > MaxCount)
                return false;
            if (!IsProfile(fields[2]))
                return false;
            if (!int.TryParse(fields[3], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var seconds) ||
                seconds < MinSeconds || seconds > MaxSeconds)
                return false;
            var names = fields.Length == 6 && fields[5].Length > 0
                ? fields[5].Split(',') : null;
            if (names != null && names.Length != count)
                return false;   // named start is all-or-nothing
            command = Start(count, fields[2], seconds, fields[4], names);
            // Start can still drop names that clean to fewer than 3 characters or that repeat, so
            // the parse fails unless every name survived; command is assigned even in that case.
            return names == null || command.Names.Length == count;
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var builder = new StringBuilder();
            // Trims, keeps letters, digits, '-' and '_', and stops appending at 32 characters; for
            // example " Bob!Smith " becomes "BobSmith".
            foreach (var ch in name.Trim())
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
                    if (builder.Length < 32) builder.Append(ch);
            return builder.ToString();
        }
    }
}
