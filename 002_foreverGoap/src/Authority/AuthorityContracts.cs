using System;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

/// <summary>The supply primitives an action's ExecutorKey names; stores receive the name as the command kind.</summary>
public enum SupplyOperation
{
    Arrive,
    Pickup,
    Consume,
    /// <summary>The server's own meal observation, never a planner action.</summary>
    BeginMeal
}

/// <summary>Accounts and their remembered devices; a null find means no such account.</summary>
public interface IPlayerAccountStore
{
    Task<PlayerAccountRecord?> FindAsync(string name, CancellationToken ct);
    Task<bool> RegistrationOpenAsync(CancellationToken ct);
    /// <summary>False when the name is taken (in any letter case) or the store refused it.</summary>
    Task<bool> CreateAsync(string name, string passwordHash, CancellationToken ct);
    Task SetPasswordHashAsync(string name, string passwordHash, CancellationToken ct);
    Task RecordLoginAsync(string name, bool success, int failedLogins, CancellationToken ct);
    Task RememberDeviceAsync(string name, string keyId, string publicKey, CancellationToken ct);
}

/// <summary>An account store that also keeps characters; a null result means refused.</summary>
public interface IPlayerCharacterStore
{
    Task<CharacterRoster> ListCharactersAsync(string account, CancellationToken ct);
    Task<CharacterSummary?> CreateCharacterAsync(string account, string displayName, CharacterAppearance appearance, Guid legacyId, CancellationToken ct);
    Task<CharacterSummary?> RenameAccountNamedCharacterAsync(string account, string id, string displayName, CancellationToken ct);
}

/// <summary>A store that binds bot accounts to one configured character.</summary>
public interface IBotCharacterIdentityStore
{
    Task<CharacterSummary?> FindBoundCharacterAsync(string account, Guid characterId, string publicKey, Func<bool> isStillAuthorised, CancellationToken ct);
}

public interface IFeedbackStorage : IDisposable
{
    Task CreateAsync(string account, FeedbackSubmission submission, DateTime receivedAt, Guid serverRunId, string settingsVersion, CancellationToken ct);
    Task<FeedbackHistoryResponse> ListOwnAsync(string account, FeedbackHistoryRequest request, CancellationToken ct);
}

public interface IClientKpiStorage : IDisposable
{
    Task CreateAsync(ClientKpiReport report, CancellationToken ct);
}

/// <summary>A player's session as the feedback and globe authorities reply to it.</summary>
public interface IServicePeer
{
    bool Authenticated { get; }
    string Account { get; }
    void Send(ServiceReply kind, byte[] payload);
}

/// <summary>A player's session as the settings authority replies to it.</summary>
public interface ISettingsPeer
{
    string Account { get; }
    int SessionId { get; }
    bool Authenticated { get; }
    void Send(SettingsReply kind, byte[] payload);
}

/// <summary>Replies of the service authorities (packets FeedbackResult 48, FeedbackHistory 53, GlobeSnapshot 51).</summary>
public enum ServiceReply
{
    FeedbackResult,
    FeedbackHistory,
    GlobeSnapshot
}

/// <summary>
/// Replies of the settings authority: Manifest (40), Documents (42), Ack (44); a game document
/// and its error travel as documents, to the panel that asked for them.
/// </summary>
public enum SettingsReply
{
    Manifest,
    Documents,
    Ack,
    GameDocument,
    GameError
}
