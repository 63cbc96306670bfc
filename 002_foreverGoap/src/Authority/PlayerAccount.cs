/*
 * Plain data records for a player account (name, password hash, blocked and bot flags, a bot
 * character id, a failed-login count) and its devices, each device holding a key id and a public
 * key.
 */
using System;
using System.Collections.Generic;

namespace forever.Goap.Authority;

public sealed class PlayerAccountRecord
{
    public const string BotPasswordMarker = "!forever-bot-v1!";
    public string Name { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool Blocked { get; set; }
    public bool IsBot { get; set; }
    public Guid BotCharacterId { get; set; }
    public int FailedLogins { get; set; }
    public List<PlayerDeviceRecord> Devices { get; } = new();
}

/// <summary>Public identity for one of a player's devices.</summary>
public sealed class PlayerDeviceRecord
{
    public string KeyId { get; set; } = "";
    public string PublicKey { get; set; } = "";
}
