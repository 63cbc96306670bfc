/*
 * Authenticates players against an account store and then settles which character they enter. Two
 * in-memory maps hold short-lived state, each under its own lock. The preauthorised map, keyed by
 * account name, holds device reservations: an empty public key marks a plain preauthorisation, and
 * a non-empty one marks a bot reservation. The selections map, keyed by a random token, holds
 * logins that passed authentication but still need a character choice. LoginAsync either redeems a
 * token or runs AuthenticateAsync, which hands ordinary accounts to SucceedAsync and bot records
 * to AuthenticateBotAsync. It then uses the optional character store to migrate, rename, create or
 * pick a character, and type tests on the injected store decide which of these abilities apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using forever.Goap.Agents;
using forever.Goap.Protocol;
using forever.RuntimeSupport;

namespace forever.Goap.Authority;

/// <summary>
/// Authenticates a login attempt and, on success, may remember the submitted public device key.
/// </summary>
public sealed class AccountLoginService
{
    /// <summary>
    /// Backing store; it is also tested for IPlayerCharacterStore and IBotCharacterIdentityStore,
    /// which turn on character handling and bot logins.
    /// </summary>
    private readonly IPlayerAccountStore store;
    /// <summary>
    /// Turns a plaintext password into the hash that is stored, both on registration and when an
    /// account with an empty hash sets its first password.
    /// </summary>
    private readonly Func<string, string> hash;
    /// <summary>
    /// Checks a submitted password against a stored hash; a false result counts as a failed login.
    /// </summary>
    private readonly Func<string, string, bool> verify;
    /// <summary>
    /// Returns null for an acceptable password; any non-null result is used as the failure Reason.
    /// </summary>
    private readonly Func<string, string> validatePassword;
    /// <summary>
    /// Reservations per account name, compared case-insensitively. An empty PublicKey means a plain
    /// preauthorisation by device key id, and a non-empty one is a bot reservation bound to that
    /// exact base64 key. Expired entries are removed only when a lookup finds them.
    /// </summary>
    private readonly Dictionary<string, (string KeyId, string PublicKey, DateTime Expires)> preauthorised =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Settable time source; every reservation and selection expiry check here reads it instead of
    /// the system clock.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Pending character selections keyed by token, compared ordinally, so tokens are
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Selection> selections = new(StringComparer.Ordinal);
    public AccountLoginService(
        IPlayerAccountStore store,
        Func<string, string> hash,
        Func<string, string, bool> verify,
        Func<string, string> validatePassword)
    {
        this.store = store; this.hash = hash; this.verify = verify;
        this.validatePassword = validatePassword;
    }

    /// <summary>
    /// Grants a plain preauthorisation for a device key id, but leaves an unexpired bot reservation
    /// for the same name untouched so it cannot be downgraded. An expired or plain entry is
    /// replaced and its lifetime restarts.
    /// </summary>
    public void Preauthorise(string name, string deviceKeyId, TimeSpan lifetime)
    {
        lock (preauthorised)
        {
            if (preauthorised.TryGetValue(name, out var existing) &&
                existing.Expires > Clock() && existing.PublicKey.Length > 0) return;
            preauthorised[name] = (deviceKeyId, string.Empty, Clock() + lifetime);
        }
    }

    /// <summary>
    /// Reserves a short-lived, exclusive bot login for the exact public device key.
    /// </summary>
    public bool PreauthoriseBotDevice(string name, string deviceKeyId, byte[] publicKey, TimeSpan lifetime)
    {
        // Rejects names AccountNames refuses, keys that are not exactly 32 bytes, a key id other
        // than the one IdentityKey derives from the key, and lifetimes outside (0, 10 minutes];
        // for example, a 15-minute lifetime returns false.
        if (!AccountNames.IsValid(name) || publicKey == null || publicKey.Length != 32 ||
            !string.Equals(deviceKeyId, IdentityKey.KeyIdOf(publicKey), StringComparison.Ordinal) ||
            lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromMinutes(10)) return false;
        // Standard base64 form, so it can be compared directly with the string DevicePublicKey
        // sent in an attempt.
        var publicKeyBase64 = Convert.ToBase64String(publicKey);
        lock (preauthorised)
        {
            var now = Clock();
            // A local bot reservation is exclusive: supplying the token is insufficient without the exact reserved key.
            if (preauthorised.TryGetValue(name, out var existing) && existing.Expires > now &&
                existing.PublicKey.Length > 0 && existing.PublicKey != publicKeyBase64) return false;
            // Replaces a plain or expired entry, or renews the same key, restarting the lifetime
            // from now.
            preauthorised[name] = (deviceKeyId, publicKeyBase64, now + lifetime);
            return true;
        }
    }

    /// <summary>
    /// True only for an unexpired bot reservation whose key id and base64 public key both match
    /// exactly; a plain preauthorisation never qualifies. An expired entry is deleted on the way.
    /// </summary>
    public bool IsBotDevicePreauthorised(string name, string deviceKeyId, string publicKey)
    {
        lock (preauthorised)
        {
            if (!preauthorised.TryGetValue(name, out var r)) return false;
            if (r.Expires <= Clock()) { preauthorised.Remove(name); return false; }
            return r.PublicKey.Length > 0 && r.KeyId == deviceKeyId && r.PublicKey == publicKey;
        }
    }

    /// <summary>Authenticates the account identity, registering an unknown name when registration is open.</summary>
    private async Task<AccountLoginOutcome> AuthenticateAsync(AccountLoginAttempt attempt, CancellationToken ct)
    {
        var account = await store.FindAsync(attempt.Name, ct).ConfigureAwait(false);
        // Unknown name. A plain preauthorisation lets a password-less attempt in without creating
        // an account, but with a bot identity store that attempt is refused as unavailable
        // instead.
        if (account is null)
        {
            // A reserved bot name never gets a conventional account.
            if (store is IBotCharacterIdentityStore && HasBotPreauthorisation(attempt.Name))
                return AccountLoginOutcome.Fail("unavailable");
            // Entering any other name is the "register this name" workflow.
            if (attempt.Password.Length == 0 && IsPreauthorised(attempt.Name, attempt.DeviceKeyId))
                return store is IBotCharacterIdentityStore ? AccountLoginOutcome.Fail("unavailable") : new AccountLoginOutcome { Ok = true, Name = attempt.Name };
            if (attempt.Password.Length == 0)
                return AccountLoginOutcome.Fail("password_required");
            // Order matters here: an empty password is reported before registration status, and a
            // closed registration is reported before password validation, so a weak password on a
            // closed server gets registration_closed.
            if (!await store.RegistrationOpenAsync(ct).ConfigureAwait(false)) return AccountLoginOutcome.Fail("registration_closed");
            if (validatePassword(attempt.Password) is { } invalid) return AccountLoginOutcome.Fail(invalid);
            if (!await store.CreateAsync(attempt.Name, hash(attempt.Password), ct).ConfigureAwait(false))
                return AccountLoginOutcome.Fail("wrong_password"); // raced or unavailable; do not disclose occupancy details
            return await SucceedAsync(attempt, attempt.Name, true, ct).ConfigureAwait(false);
        }
        // Blocked accounts are refused before any credential is checked, bot records included.
        if (account.Blocked) return AccountLoginOutcome.Fail("blocked");
        if (account.IsBot || account.PasswordHash == "!forever-bot-v1!")
        {
            // A bot record needs both the bot flag and the reserved hash; a half-marked row cannot fall
            // through into ordinary password matching.
            if (!account.IsBot || account.PasswordHash != "!forever-bot-v1!") return AccountLoginOutcome.Fail("unavailable");
            return await AuthenticateBotAsync(attempt, account, ct).ConfigureAwait(false);
        }
        // A password-less attempt on an existing account is a remembered-device login: the key id
        // and public key must both match one stored device. It is refused as unavailable when that
        // device holds a bot reservation for this name. A match goes through SucceedAsync without
        // storing the device again.
        if (attempt.Password.Length == 0)
        {
            if (IsBotDevicePreauthorised(attempt.Name, attempt.DeviceKeyId, attempt.DevicePublicKey))
                return AccountLoginOutcome.Fail("unavailable");
            return attempt.DeviceKeyId.Length > 0 && account.Devices.Any(d => d.KeyId == attempt.DeviceKeyId && d.PublicKey == attempt.DevicePublicKey)
                ? await SucceedAsync(attempt, account.Name, false, ct, false).ConfigureAwait(false)
                : AccountLoginOutcome.Fail("password_required");
        }
        // An account with an empty hash takes the first valid password submitted as its new
        // password and reports Registered true.
        if (account.PasswordHash.Length == 0)
        {
            if (validatePassword(attempt.Password) is { } invalid)
                return AccountLoginOutcome.Fail(invalid);
            await store.SetPasswordHashAsync(account.Name, hash(attempt.Password), ct).ConfigureAwait(false);
            return await SucceedAsync(attempt, account.Name, true, ct).ConfigureAwait(false);
        }
        // The failure counter is the value read at lookup plus one; a success in SucceedAsync
        // writes it back to zero.
        if (!verify(attempt.Password, account.PasswordHash))
        {
            await store.RecordLoginAsync(account.Name, false, account.FailedLogins + 1, ct).ConfigureAwait(false);
            return AccountLoginOutcome.Fail("wrong_password");
        }
        return await SucceedAsync(attempt, account.Name, false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Completes a successful login by resetting the failure count. The device is stored only when
    /// rememberAgain is set, the attempt asked to be remembered and a key id was sent. With
    /// rememberAgain false (device logins), Remembered is reported true because the device is
    /// already stored.
    /// </summary>
    private async Task<AccountLoginOutcome> SucceedAsync(AccountLoginAttempt attempt, string name, bool registered, CancellationToken ct,
        bool rememberAgain = true)
    {
        await store.RecordLoginAsync(name, true, 0, ct).ConfigureAwait(false);
        var remembered = !rememberAgain;
        if (rememberAgain && attempt.Remember && attempt.DeviceKeyId.Length > 0)
        { await store.RememberDeviceAsync(name, attempt.DeviceKeyId, attempt.DevicePublicKey, ct).ConfigureAwait(false); remembered = true; }
        return new AccountLoginOutcome { Ok = true, Name = name, Registered = registered, Remembered = remembered };
    }

    /// <summary>
    /// Key-id match used for unknown names. It ignores PublicKey, so a bot reservation with the
    /// same key id also satisfies it, and an empty key id never matches.
    /// </summary>
    private bool IsPreauthorised(string name, string deviceKeyId)
    {
        lock (preauthorised)
        {
            if (!preauthorised.TryGetValue(name, out var r)) return false;
            if (r.Expires <= Clock()) { preauthorised.Remove(name); return false; }
            return deviceKeyId.Length > 0 && r.KeyId == deviceKeyId;
        }
    }
    /// <summary>True for an unexpired bot reservation, which carries a public key.</summary>
    private bool HasBotPreauthorisation(string name)
    {
        lock (preauthorised)
        {
            if (!preauthorised.TryGetValue(name, out var r)) return false;
            if (r.Expires <= Clock()) { preauthorised.Remove(name); return false; }
            return r.PublicKey.Length > 0;
        }
    }
    /// <summary>
    /// Maps an account name to an older character id; a null resolver, a null result or Guid.Empty
    /// means there is nothing to migrate.
    /// </summary>
    public Func<string, Guid?>? LegacyCharacterIdResolver { get; set; }
    /// <summary>
    /// Authenticate, then settle character selection. A legacy account with no characters is
    /// migrated straight onto its legacy id.
    /// </summary>
    public async Task<AccountLoginOutcome> LoginAsync(AccountLoginAttempt attempt, CancellationToken ct)
    {
        AccountLoginOutcome outcome;
        // A non-empty token continues an earlier login that returned SelectionRequired, skipping
        // every credential check.
        var token = attempt.SelectionToken ?? string.Empty;
        if (token.Length > 0)
        {
            // The pending proof is bound to account+device+context.
            lock (selections)
                if (!selections.TryGetValue(token, out var pending) || pending.Expires < Clock() ||
                    !string.Equals(pending.Account, attempt.Name, StringComparison.OrdinalIgnoreCase) ||
                    pending.Device != attempt.DevicePublicKey || pending.Context != attempt.SessionContext)
                    return AccountLoginOutcome.Fail("selection_expired");
                else outcome = pending.Login;
            // The account is re-read after redemption. An account blocked or deleted since the
            // token was issued is refused, and a token never carries a bot record into character
            // management.
            var owner = await store.FindAsync(outcome.Name, ct).ConfigureAwait(false);
            if (owner is null || owner.Blocked) return AccountLoginOutcome.Fail("blocked");
            if (owner.IsBot || owner.PasswordHash == "!forever-bot-v1!")
                return AccountLoginOutcome.Fail("selection_expired");
        }
        else
        {
            outcome = await AuthenticateAsync(attempt, ct).ConfigureAwait(false);
            if (!outcome.Ok) return outcome;
        }
        // A bot entry is a strict bound-character login, never character management.
        if (outcome.IsBot) return outcome;
        // Without a character store, the authenticated outcome is returned as it is, with no
        // character fields.
        if (store is not IPlayerCharacterStore characters) return outcome;
        // Unknown accounts get no character handling.
        if (await store.FindAsync(outcome.Name, ct).ConfigureAwait(false) is null) return outcome;
        var roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
        // Migration runs only when the roster is empty and the resolver yields a non-empty id. The
        // created character reuses that id and gets a generated name seeded from it.
        if (roster.Characters.Length == 0 &&
            LegacyCharacterIdResolver?.Invoke(outcome.Name) is { } legacyId && legacyId != Guid.Empty)
        {
            // One-off account migration onto the legacy character id.
            await characters.CreateCharacterAsync(outcome.Name, DefaultDisplayName(outcome.Name, legacyId), new CharacterAppearance(), legacyId, ct).ConfigureAwait(false);
            roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
            // If the migrated character still does not appear, login fails rather than falling
            // through to creating a default character.
            if (roster.Characters.Length == 0) return AccountLoginOutcome.Fail("legacy_character_unavailable");
        }
        // Characters whose display name equals the account name (trimmed, case-insensitive) are
        // renamed to a generated name. Ids that are not GUIDs are skipped, and the roster is
        // reloaded after each rename.
        foreach (var c in roster.Characters.Where(c => IsAccountName(c.DisplayName, outcome.Name)).ToArray())
            if (Guid.TryParse(c.Id, out var id))
                if (await characters.RenameAccountNamedCharacterAsync(outcome.Name, c.Id,
                        DefaultDisplayName(outcome.Name, id), ct).ConfigureAwait(false) is null)
                    return AccountLoginOutcome.Fail("character_rename_failed");
                else roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
        // An empty action means automatic choice. create adds a character and returns to
        // selection, select picks by id, and list just returns the roster; anything else sets
        // invalid_character_action.
        var action = attempt.CharacterAction ?? string.Empty;
        var reason = string.Empty;
        CharacterSummary? chosen = null;
        if (action == "create")
        {
            var name = (attempt.DisplayName ?? string.Empty).Trim();
            // Reasons are checked in this order. A create never sets chosen, so even a successful
            // one ends in the selection response with the refreshed roster and an empty reason. A
            // null from the store is also reported as character_limit.
            if (!ValidDisplayName(name) || IsAccountName(name, outcome.Name)) reason = "invalid_character_name";
            else if (!CharacterAppearanceCatalog.IsValid(attempt.Appearance)) reason = "invalid_appearance";
            else if (roster.Characters.Length >= roster.Limit) reason = "character_limit";
            else if (await characters.CreateCharacterAsync(outcome.Name, name, attempt.Appearance, Guid.Empty, ct).ConfigureAwait(false) is null)
                reason = "character_limit";
            roster = await characters.ListCharactersAsync(outcome.Name, ct).ConfigureAwait(false);
        }
        else if (action == "select")
        {
            // Ids are compared as parsed GUIDs, so letter case or format differences in the
            // requested id still match; an unparsable request matches nothing.
            chosen = roster.Characters.FirstOrDefault(c =>
                Guid.TryParse(c.Id, out var listed) && Guid.TryParse(attempt.CharacterId, out var requested) &&
                listed == requested);
            if (chosen is null) reason = "character_not_owned";
        }
        else if (action.Length == 0)
        {
            // Prefers the legacy default character, otherwise the first roster entry in store
            // order. With an empty roster and a limit above zero, a character with a random
            // generated name is created and entered.
            chosen = roster.Characters.FirstOrDefault(c => c.LegacyDefault) ?? roster.Characters.FirstOrDefault();
            if (chosen is null && roster.Limit > 0)
                chosen = await characters.CreateCharacterAsync(outcome.Name, DefaultDisplayName(outcome.Name, Guid.NewGuid()),
                    new CharacterAppearance(), Guid.Empty, ct).ConfigureAwait(false);
            if (chosen is null) reason = "character_limit";
        }
        else if (action != "list")
        {
            reason = "invalid_character_action";
        }
        // A chosen character ends the selection and consumes the token.
        if (chosen is not null)
        {
            if (token.Length > 0) lock (selections) selections.Remove(token);
            return new AccountLoginOutcome
            {
                Ok = true, Name = outcome.Name, Registered = outcome.Registered,
                Remembered = outcome.Remembered, CharacterId = chosen.Id,
                DisplayName = chosen.DisplayName, Appearance = chosen.Appearance
            };
        }
        // A new token is minted only for a fresh login. A redeemed token that still needs a choice
        // is reused with its original expiry.
        if (token.Length == 0)
        {
            // 32 bytes from the cryptographic generator, which base64 encodes to a 44-character
            // token.
            var raw = new byte[32]; using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(raw);
            token = Convert.ToBase64String(raw);
            lock (selections)
            {
                // Expired entries are pruned only here, when a new token is added.
                foreach (var stale in selections.Where(p => p.Value.Expires < Clock()).Select(p => p.Key).ToArray())
                    selections.Remove(stale);
                // Binds the token to account, device public key and session context, and keeps the
                // authenticated outcome that redemption reuses in place of credentials.
                selections[token] = new Selection
                {
                    Account = outcome.Name, Device = attempt.DevicePublicKey,
                    Context = attempt.SessionContext, Expires = Clock().AddMinutes(10), Login = outcome
                };
            }
        }
        // Ok with SelectionRequired means no character is entered yet; Reason, if set, says why
        // the requested action did not go through.
        return new AccountLoginOutcome
        {
            Ok = true, Name = outcome.Name, Reason = reason, SelectionRequired = true,
            SelectionToken = token, Registered = outcome.Registered, Remembered = outcome.Remembered,
            CharacterLimit = roster.Limit, Characters = roster.Characters
        };
    }

    /// <summary>
    /// A bot account is a strict bound-character bridge. It can never create, select, or manage a character,
    /// and it only enters the character configured on the account.
    /// </summary>
    private async Task<AccountLoginOutcome> AuthenticateBotAsync(AccountLoginAttempt attempt, PlayerAccountRecord account, CancellationToken ct)
    {
        // The attempt name must equal the stored name case-insensitively, and a bot record must
        // have no remembered devices. Bots authenticate only by reservation and never by password.
        if (!string.Equals(account.Name, attempt.Name, StringComparison.OrdinalIgnoreCase) || account.Devices.Count != 0)
            return AccountLoginOutcome.Fail("unavailable");
        if (attempt.Password.Length != 0)
            return AccountLoginOutcome.Fail("wrong_password");
        // Bots may not request any character action or id; they only receive their bound
        // character.
        if (!string.IsNullOrEmpty(attempt.CharacterAction) || !string.IsNullOrEmpty(attempt.CharacterId))
            return AccountLoginOutcome.Fail("invalid_character_action");
        if (!IsBotDevicePreauthorised(account.Name, attempt.DeviceKeyId, attempt.DevicePublicKey))
            return AccountLoginOutcome.Fail("password_required");
        if (store is not IBotCharacterIdentityStore botStore || account.BotCharacterId == Guid.Empty)
            return AccountLoginOutcome.Fail("unavailable");
        // The callback lets the store re-check the reservation after its own remote reads.
        var character = await botStore.FindBoundCharacterAsync(
            account.Name, account.BotCharacterId, attempt.DevicePublicKey,
            () => IsBotDevicePreauthorised(account.Name, attempt.DeviceKeyId, attempt.DevicePublicKey), ct).ConfigureAwait(false);
        // The returned character must carry exactly the bound id and a non-blank name that is not
        // the account name.
        if (character is null || !Guid.TryParse(character.Id, out var ownedId) || ownedId != account.BotCharacterId ||
            string.IsNullOrWhiteSpace(character.DisplayName) || IsAccountName(character.DisplayName, account.Name))
            return AccountLoginOutcome.Fail("unavailable");
        // Re-read the account so a concurrent change to the bot record cannot slip through.
        var currentBeforeUpdate = await store.FindAsync(account.Name, ct).ConfigureAwait(false);
        if (currentBeforeUpdate is null || currentBeforeUpdate.Blocked ||
            !currentBeforeUpdate.IsBot ||
            currentBeforeUpdate.Devices.Count != 0 ||
            !string.Equals(currentBeforeUpdate.Name, account.Name, StringComparison.OrdinalIgnoreCase) ||
            currentBeforeUpdate.PasswordHash != "!forever-bot-v1!" ||
            currentBeforeUpdate.BotCharacterId != ownedId)
            return AccountLoginOutcome.Fail("unavailable");
        // The reservation is checked again after all the awaits, since it may have expired in the
        // meantime.
        if (!IsBotDevicePreauthorised(account.Name, attempt.DeviceKeyId, attempt.DevicePublicKey))
            return AccountLoginOutcome.Fail("password_required");
        return new AccountLoginOutcome
        {
            Ok = true,
            IsBot = true,
            Name = currentBeforeUpdate.Name,
            CharacterId = character.Id,
            DisplayName = character.DisplayName,
            Appearance = character.Appearance
        };
    }

    /// <summary>
    /// Accepts 3 to 30 characters, each a Unicode letter or digit, space, hyphen or underscore. For
    /// example, "Ann-Lee" passes while "Al" and "Ann!" fail. The create path trims before calling
    /// this.
    /// </summary>
    private static bool ValidDisplayName(string value)
    {
        if (value.Length is < 3 or > 30) return false;
        foreach (var ch in value)
            if (!char.IsLetterOrDigit(ch) && ch != ' ' && ch != '-' && ch != '_') return false;
        return true;
    }

    /// <summary>
    /// A null display name counts as empty, and surrounding whitespace is ignored.
    /// </summary>
    private static bool IsAccountName(string displayName, string account)
        => string.Equals((displayName ?? "").Trim(), account, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Seeds Random from the first four bytes of the GUID, so the same account and seed give the
    /// same name on a given runtime. Slots alternate male and female names until one is valid and
    /// differs from the account name.
    /// </summary>
    public static string DefaultDisplayName(string account, Guid seed)
    {
        var random = new Random(BitConverter.ToInt32(seed.ToByteArray(), 0));
        for (var slot = 0; ; slot++)
        {
            var name = NameGenerator.Person(random, slot % 2 == 0 ? Gender.Male : Gender.Female);
            if (ValidDisplayName(name) && !IsAccountName(name, account)) return name;
        }
    }

    /// <summary>
    /// Pending selection: the binding checked on redemption, the earlier authenticated outcome and
    /// its expiry.
    /// </summary>
    private sealed class Selection
    {
        public string Account = "", Device = "", Context = "";
        public AccountLoginOutcome Login = new();
        public DateTime Expires;
    }
}
