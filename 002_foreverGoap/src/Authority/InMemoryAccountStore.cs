/*
 * Keeps accounts and characters in two case-insensitive dictionaries, each guarded by locking on
 * itself. Every call finishes synchronously and returns an already completed Task. It implements
 * the account and character stores but not the bot identity store. As a result,
 * AccountLoginService lets a preauthorised unknown name log in without an account, and bot logins
 * cannot succeed. Update methods ignore names that are not present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;

namespace forever.Goap.Authority
{
    public sealed class InMemoryAccountStore : IPlayerAccountStore, IPlayerCharacterStore
    {
        private readonly Dictionary<string, PlayerAccountRecord> accounts =
            new Dictionary<string, PlayerAccountRecord>(StringComparer.OrdinalIgnoreCase);
        public bool RegistrationOpen { get; set; } = true;

        public Task<PlayerAccountRecord> FindAsync(string name, CancellationToken ct)
        {
            lock (accounts)
            {
                // Returns a copy of the record and its device list, so callers cannot change
                // stored state through it.
                if (!accounts.TryGetValue(name, out var account)) return Task.FromResult<PlayerAccountRecord>(null);
                var clone = new PlayerAccountRecord { Name = account.Name, PasswordHash = account.PasswordHash,
                    Blocked = account.Blocked, IsBot = account.IsBot, BotCharacterId = account.BotCharacterId, FailedLogins = account.FailedLogins };
                clone.Devices.AddRange(account.Devices.Select(d => new PlayerDeviceRecord { KeyId = d.KeyId, PublicKey = d.PublicKey }));
                return Task.FromResult(clone);
            }
        }

        public Task<bool> RegistrationOpenAsync(CancellationToken ct) => Task.FromResult(RegistrationOpen);
        public Task<bool> CreateAsync(string name, string passwordHash, CancellationToken ct)
        {
            lock (accounts)
            {
                // A duplicate name, compared case-insensitively, returns false and leaves the
                // existing record unchanged.
                if (accounts.ContainsKey(name)) return Task.FromResult(false);
                accounts[name] = new PlayerAccountRecord { Name = name, PasswordHash = passwordHash };
                return Task.FromResult(true);
            }
        }

        public Task SetPasswordHashAsync(string name, string passwordHash, CancellationToken ct)
        {
            lock (accounts) if (accounts.TryGetValue(name, out var account)) account.PasswordHash = passwordHash;
            return Task.CompletedTask;
        }

        public Task RecordLoginAsync(string name, bool success, int failedLogins, CancellationToken ct)
        {
            lock (accounts) if (accounts.TryGetValue(name, out var account))
                account.FailedLogins = success ? 0 : failedLogins;
            return Task.CompletedTask;
        }

        public Task RememberDeviceAsync(string name, string keyId, string publicKey, CancellationToken ct)
        {
            // A device is added only when no stored device has that key id; an existing entry
            // keeps its old public key.
            lock (accounts) if (accounts.TryGetValue(name, out var account) && account.Devices.All(d => d.KeyId != keyId))
                account.Devices.Add(new PlayerDeviceRecord { KeyId = keyId, PublicKey = publicKey });
            return Task.CompletedTask;
        }

        public void Block(string name) { lock (accounts) if (accounts.TryGetValue(name, out var account)) account.Blocked = true; }
        /// <summary>
        /// An empty hash makes the next password login set a new password.
        /// </summary>
        public void ClearPassword(string name) { lock (accounts) if (accounts.TryGetValue(name, out var account)) account.PasswordHash = ""; }

        private readonly Dictionary<string, List<CharacterSummary>> characters =
            new Dictionary<string, List<CharacterSummary>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used unless CharacterLimitOverrides has an entry for the account.
        /// </summary>
        public int DefaultCharacterLimit { get; set; } = 5;
        public Dictionary<string, int> CharacterLimitOverrides { get; } =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public Task<CharacterRoster> ListCharactersAsync(string account, CancellationToken ct)
        {
            // Returns a new array, but the summaries in it are the stored objects, which
            // RenameAccountNamedCharacterAsync changes in place.
            lock (characters) return Task.FromResult(new CharacterRoster {
                Limit = CharacterLimitOverrides.TryGetValue(account, out var limit) ? limit : DefaultCharacterLimit,
                Characters = characters.TryGetValue(account, out var found) ? found.ToArray() : Array.Empty<CharacterSummary>() });
        }

        public Task<CharacterSummary> CreateCharacterAsync(string account, string displayName, CharacterAppearance appearance, Guid legacyId, CancellationToken ct)
        {
            lock (characters)
            {
                if (!characters.TryGetValue(account, out var list)) characters[account] = list = new List<CharacterSummary>();
                var limit = CharacterLimitOverrides.TryGetValue(account, out var value) ? value : DefaultCharacterLimit;
                // Normal creation stops at the limit; for example, with limit 5 and 5 characters
                // it returns null. Legacy creation ignores the limit but only goes into an empty
                // list.
                if ((legacyId == Guid.Empty) && list.Count >= limit) return Task.FromResult<CharacterSummary>(null);
                if (legacyId != Guid.Empty && list.Count > 0) return Task.FromResult<CharacterSummary>(null);
                var summary = new CharacterSummary { Id = (legacyId == Guid.Empty ? Guid.NewGuid() : legacyId).ToString(), DisplayName = displayName, CreatedAt = DateTime.UtcNow, LegacyDefault = legacyId != Guid.Empty, Appearance = appearance };
                list.Add(summary);
                return Task.FromResult(summary);
            }
        }

        public Task<CharacterSummary> RenameAccountNamedCharacterAsync(string account, string id, string displayName, CancellationToken ct)
        {
            lock (characters)
            {
                var character = characters.TryGetValue(account, out var list)
                    ? list.FirstOrDefault(c => c.Id == id) : null;
                // Renames only a character whose current name equals the account name apart from
                // letter case, and never to the account name itself.
                if (character == null || !string.Equals(character.DisplayName, account, StringComparison.OrdinalIgnoreCase) || string.Equals(displayName, account, StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult<CharacterSummary>(null);
                character.DisplayName = displayName;
                return Task.FromResult(character);
            }
        }
    }
}
