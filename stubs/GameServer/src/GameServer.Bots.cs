// Stand-in for the game server: the bots job. An operator's console line sends 008's BotCommand 36
// to a player's client, whose HeadlessBotLauncher starts bot clients (or stops them). A bot logs in
// with the device key of the client that started it (the launcher hands on -clientIdentity) and no
// password, so before the command goes out each bot name is registered through 002's
// AccountLoginService with that device remembered: the bot then enters as a returning device and
// creates its character as every new player does.
using System.Globalization;
using System.Security.Cryptography;
using forever.Goap.Authority;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    private const string BotIssuer = "operator";
    private const string BotUsage = "bots <player> <profile> <count> [seconds] | bots <player> stop";

    partial void StartBots() => log("[GameServer] operator console: " + BotUsage);

    /// <summary>An operator's console line: start bots on a player's client, or stop them.</summary>
    public void Operator(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int count = 0, seconds = BotCommand.DefaultSeconds;
        bool stop = words.Length == 3 && words[2] == "stop";
        bool start = words.Length is 4 or 5 && int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out count)
            && (words.Length == 4 || int.TryParse(words[4], NumberStyles.None, CultureInfo.InvariantCulture, out seconds));
        if (words.Length < 3 || words[0] != "bots" || !stop && !start)
        {
            log("[GameServer] operator: " + BotUsage);
            return;
        }
        lock (world)
        {
            var host = sessions.Values.FirstOrDefault(s => s.InWorld && string.Equals(s.Account, words[1], StringComparison.OrdinalIgnoreCase));
            if (host == null)
            {
                log($"[GameServer] bots: {words[1]} is not in the world");
                return;
            }
            var command = stop ? BotCommand.StopAll(BotIssuer)
                : BotCommand.Start(count, words[2], seconds, BotIssuer, Enumerable.Range(0, Math.Clamp(count, 1, BotCommand.MaxCount)).Select(_ => "bot" + Random.Shared.Next(10000, 100000)).ToArray());
            foreach (string name in command.Names)
                if (RegisterBot(name, host.DeviceKey!) is { } refused)
                {
                    log($"[GameServer] bots: {name} not registered ({refused})");
                    return;
                }
            host.Send(PacketType.BotCommand, command.Serialize());
            string sent = stop ? "stop" : $"{command.Count} '{command.Profile}' for {command.Seconds} s ({string.Join(", ", command.Names)})";
            log($"[GameServer] bots: {sent} sent to {host.Account}");
        }
    }

    /// <summary>Registers a bot's account with an unknowable password and the host's device remembered; null when done, else the reason.</summary>
    private string? RegisterBot(string name, byte[] device)
    {
        var outcome = login.LoginAsync(new AccountLoginAttempt
        {
            Name = name, Password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), Remember = true, CharacterAction = "list",
            DevicePublicKey = Convert.ToBase64String(device), DeviceKeyId = IdentityKey.KeyIdOf(device)
        }, stopping.Token).GetAwaiter().GetResult();
        return outcome.Ok && outcome.Registered && outcome.Remembered ? null : outcome.Ok ? "name taken" : outcome.Reason;
    }
}
