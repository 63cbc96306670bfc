/*
 * Encodes the version handshake as newline-separated text, with the player name on the first line
 * and key=value lines after it, and reads the server's netcode back out of a mismatch answer. The
 * parsers default to empty strings and 0, so missing or garbled fields never throw.
 */
using System;
using System.Globalization;
using System.Text;

namespace forever.Networking.NetworkPacket
{
    /// <summary>
    /// Netcode version handshake carried in the Init payload, and the
    /// VersionMismatch answer.
    /// </summary>
    public static class NetcodeInfo
    {
        public const int Version = 24;

        /// <summary>
        /// Newlines in the name and the client string become spaces, because each line is one field
        /// and a stray newline would split the name.
        /// </summary>
        public static string FormatInit(string playerName, int netcode, string clientVersion)
            => (playerName ?? "").Replace('\n', ' ')
               + "\nnetcode=" + netcode.ToString(CultureInfo.InvariantCulture)
               + "\nclient=" + (clientVersion ?? "").Replace('\n', ' ');

        public static void ParseInit(string payload, out string playerName,
            out int netcode, out string clientVersion)
        {
            playerName = "";
            netcode = 0;
            clientVersion = "";
            if (string.IsNullOrEmpty(payload)) return;
            // Lines after the first are matched by prefix; unknown lines are ignored and a later
            // duplicate key overwrites an earlier one.
            var lines = payload.Split('\n');
            playerName = lines[0].Trim();
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                // int.TryParse writes 0 on failure, so "netcode=abc" leaves netcode at 0, the same
                // as a missing line.
                if (line.StartsWith("netcode=", StringComparison.Ordinal))
                    int.TryParse(line.Substring(8), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out netcode);
                else if (line.StartsWith("client=", StringComparison.Ordinal))
                    clientVersion = line.Substring(7);
            }
        }

        /// <summary>Payload for PacketType.VersionMismatch (UTF-8).</summary>
        public static byte[] FormatMismatch(int serverNetcode, int clientNetcode)
            => Encoding.UTF8.GetBytes(
                "server=" + serverNetcode.ToString(CultureInfo.InvariantCulture) +
                "\nclient=" + clientNetcode.ToString(CultureInfo.InvariantCulture));

        public static int ParseMismatchServerVersion(byte[] payload)
        {
            // The first parseable server= value wins; a null payload gives 0.
            foreach (var line in (payload == null ? "" : Encoding.UTF8.GetString(payload)).Split('\n'))
                if (line.StartsWith("server=", StringComparison.Ordinal))
                    if (int.TryParse(line.Substring(7), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var v)) return v;
            return 0;
        }
    }
}
