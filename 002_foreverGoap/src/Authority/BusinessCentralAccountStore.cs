/*
 * Implements the account, character and bot identity stores over a remote HTTP API through
 * BusinessCentralHttp. It maps playerAccounts, playerDevices, playerCharacters, botIdentities and
 * worldSettings rows to the records the login service uses. Requests are OData-style paths whose
 * keys and $filter values are quoted through Literal. Several calls read a 404 as a missing row,
 * and creates and renames read 400 or 409 as a refusal. Character rows are validated when parsed,
 * and a malformed row throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using forever.RuntimeSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority
{
    public sealed class BusinessCentralAccountStore : IPlayerAccountStore, IDisposable, IBotCharacterIdentityStore, IPlayerCharacterStore
    {
        private readonly BusinessCentralHttp http;
        public BusinessCentralAccountStore(BusinessCentralOptions options, HttpMessageHandler handler = null) =>
            http = new BusinessCentralHttp(options, handler, true);
        /// <summary>
        /// Doubles single quotes for use inside a quoted key or filter literal, so O'Neil becomes
        /// O''Neil; null becomes empty.
        /// </summary>
        private static string Literal(string value) => (value ?? "").Replace("'", "''");
        private string AccountPath(string name) => http.WorldPath + "playerAccounts('" + Literal(name) + "')";
        public async Task<PlayerAccountRecord> FindAsync(string name, CancellationToken ct)
        {
            JObject root;
            using (var response = await http.SendAsync(HttpMethod.Get, AccountPath(name), null, ct, 0, false).ConfigureAwait(false))
            {
                if ((int)response.StatusCode == 404) return null; root = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            }
            // An absent or unparsable botCharacterId leaves Guid.Empty, which the bot login treats
            // as unavailable.
            Guid.TryParse(root.Value<string>("botCharacterId"), out Guid botCharacterId);
            // Missing booleans read as false, a missing hash as empty (so the next password login
            // sets one) and a missing counter as 0. Name falls back to the requested name.
            var account = new PlayerAccountRecord { Name = root.Value<string>("playerName") ?? name, PasswordHash = root.Value<string>("passwordHash") ?? "", Blocked = root.Value<bool?>("blocked") == true, IsBot = root.Value<bool?>("isBot") == true, BotCharacterId = botCharacterId, FailedLogins = root.Value<int?>("failedLogins") ?? 0 };
            // Devices are filtered by the name stored on the account row, not the one requested.
            var devices = await http.GetAllAsync(http.WorldPath + "playerDevices?$filter=playerName eq '" + Literal(account.Name) + "'", 100, ct).ConfigureAwait(false);
            account.Devices.AddRange(devices.Select(d => new PlayerDeviceRecord { KeyId = d.Value<string>("keyId") ?? "", PublicKey = d.Value<string>("publicKey") ?? "" }));
            return account;
        }
        public async Task<bool> RegistrationOpenAsync(CancellationToken ct)
        {
            using var response = await http.SendAsync(HttpMethod.Get, http.WorldPath + "worldSettings('DEFAULT')", null, ct, 0, false).ConfigureAwait(false);
            // No settings row means registration is open.
            if ((int)response.StatusCode == 404) return true;
            var root = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            return root.Value<bool?>("registrationClosed") != true;
        }
        public async Task<bool> CreateAsync(string name, string passwordHash, CancellationToken ct)
        {
            var body = new JObject { ["playerName"] = name, ["passwordHash"] = passwordHash, ["lastLoginAt"] = DateTime.UtcNow };
            using var response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "playerAccounts", body, ct, 0, false).ConfigureAwait(false);
            // A 400 or 409 counts as the name being taken only when the account can now be found;
            // otherwise the response goes on to ReadResponseAsync like any other.
            if (((int)response.StatusCode == 409 || (int)response.StatusCode == 400) && await FindAsync(name, ct).ConfigureAwait(false) is not null) return false;
            await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            return true;
        }
        public Task SetPasswordHashAsync(string name, string passwordHash, CancellationToken ct) => PatchAsync(name, new JObject { ["passwordHash"] = passwordHash }, ct);
        /// <summary>
        /// Success clears the counter and stamps lastLoginAt; failure writes the caller's counter
        /// with lastFailedAt.
        /// </summary>
        public Task RecordLoginAsync(string name, bool success, int failedLogins, CancellationToken ct) => PatchAsync(name, success ? new JObject { ["lastLoginAt"] = DateTime.UtcNow, ["failedLogins"] = 0 } : new JObject { ["lastFailedAt"] = DateTime.UtcNow, ["failedLogins"] = failedLogins }, ct);
        public async Task RememberDeviceAsync(string name, string keyId, string publicKey, CancellationToken ct)
        {
            var create=new JObject{["playerName"]=name,["keyId"]=keyId,["publicKey"]=publicKey,["lastUsedAt"]=DateTime.UtcNow};
            using (var response=await http.SendAsync(HttpMethod.Post,http.WorldPath+"playerDevices",create,ct,0,false).ConfigureAwait(false))
                if(response.IsSuccessStatusCode)return;
            // When the insert is not successful, the row addressed by the player and key id pair
            // is patched with the new public key and use time.
            var key="(playerName='"+Literal(name)+"',keyId='"+Literal(keyId)+"')";
            using var patch=await http.SendAsync(new HttpMethod("PATCH"),http.WorldPath+"playerDevices"+key,new JObject{["publicKey"]=publicKey,["lastUsedAt"]=DateTime.UtcNow},ct,0,true).ConfigureAwait(false);
            await BusinessCentralHttp.ReadResponseAsync(patch).ConfigureAwait(false);
        }
        private async Task PatchAsync(string name, JObject body, CancellationToken ct)
        {
            using var response = await http.SendAsync(new HttpMethod("PATCH"), AccountPath(name), body, ct, 0, true).ConfigureAwait(false);
            await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }
        public void Dispose() => http.Dispose();
        public async Task<CharacterSummary> FindBoundCharacterAsync(string account, Guid characterId, string publicKey, Func<bool> isStillAuthorised, CancellationToken ct)
        {
            // Bad names, an empty id, a public key that is not canonical 32-byte base64, and a
            // missing or false authorisation callback are all refused before any request.
            if (!AccountNames.IsValid(account) || characterId == Guid.Empty || !ValidPublicKey(publicKey) || isStillAuthorised == null || !isStillAuthorised()) return null;
            JObject id;
            using (var response = await http.SendAsync(HttpMethod.Get, http.WorldPath + "botIdentities('" + Literal(account) + "')", null, ct, 0, false).ConfigureAwait(false))
            {
                if ((int)response.StatusCode == 404) return null;
                id = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
            }
            // The identity row must name this account, this exact device key and this character
            // id.
            if (!string.Equals(id.Value<string>("botName"), account, StringComparison.OrdinalIgnoreCase) ||
                id.Value<string>("devicePublicKey") != publicKey || !Guid.TryParse(id.Value<string>("characterId"), out var boundId) || boundId != characterId)
                return null;
            var displayName = id.Value<string>("displayName") ?? "";
            var appearanceText = id.Value<string>("appearanceJson") ?? "";
            var appearanceVersion = id.Value<int?>("appearanceVersion");
            var legacyDefault = id.Value<bool?>("legacyDefault");
            // The identity row also needs a non-blank name that is not the account name,
            // appearance version 1 and an explicit legacyDefault value.
            if (string.IsNullOrWhiteSpace(displayName) ||
                string.Equals(displayName.Trim(), account, StringComparison.OrdinalIgnoreCase) ||
                appearanceVersion != 1 || legacyDefault == null) return null;
            JObject appearance;
            // Appearance JSON that does not parse or bind is treated as having no bound character.
            try { appearance = JObject.Parse(appearanceText); } catch (JsonException) { return null; }
            CharacterAppearance boundAppearance;
            try { boundAppearance = appearance.ToObject<CharacterAppearance>(); }
            catch (JsonException) { return null; }
            if (boundAppearance == null || !CharacterAppearanceCatalog.IsValid(boundAppearance)) return null;
            var character = await ReadBotCharacterAsync(characterId, ct).ConfigureAwait(false);
            // The character row must belong to the account and agree with the identity row on id,
            // name, version and legacyDefault.
            if (character == null || !string.Equals(character.Value<string>("accountName"), account, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParse(character.Value<string>("id"), out var characterRowId) || characterRowId != characterId ||
                character.Value<string>("displayName") != displayName || character.Value<int?>("appearanceVersion") != appearanceVersion ||
                character.Value<bool?>("legacyDefault") != legacyDefault) return null;
            try
            {
                // Authorisation is checked once more after the remote reads. Appearances are
                // compared as parsed JSON, so whitespace in the stored text does not matter.
                return isStillAuthorised() && JToken.DeepEquals(appearance, JObject.Parse(character.Value<string>("appearanceJson") ?? "")) ? ParseCharacter(character) : null;
            }
            catch (JsonException) { return null; }
        }
        private async Task<JObject> ReadBotCharacterAsync(Guid id, CancellationToken ct)
        {
            using var response = await http.SendAsync(HttpMethod.Get, http.WorldPath + "playerCharacters(" + id.ToString("D") + ")", null, ct, 0, false).ConfigureAwait(false);
            return (int)response.StatusCode == 404 ? null : await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
        }
        private static bool ValidPublicKey(string value)
        {
            // The round trip accepts only the canonical encoding of exactly 32 bytes, the form
            // Convert.ToBase64String produced when the bot reservation was made.
            try { var bytes = Convert.FromBase64String(value); return bytes.Length == 32 && Convert.ToBase64String(bytes) == value; }
            catch (FormatException) { return false; }
        }
        public async Task<CharacterRoster> ListCharactersAsync(string account, CancellationToken ct)
        {
            var rows = await http.GetAllAsync(http.WorldPath + "playerCharacters?$filter=accountName eq '" + Literal(account) + "'", 100, ct).ConfigureAwait(false);
            int limit;
            using (var response = await http.SendAsync(HttpMethod.Get, AccountPath(account), null, ct, 0, false).ConfigureAwait(false))
            {
                // The limit comes from the account row; a missing or negative value throws instead
                // of guessing.
                var row = await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false);
                var effective = row.Value<int?>("effectiveCharacterLimit");
                if (effective == null) throw new InvalidDataException("Business Central character limit is unavailable; deploy the matching API.");
                limit = effective.Value;
                if (limit < 0) throw new InvalidDataException("Business Central character limit is invalid.");
            }
            // Sorted by creation time, then id, which fixes the character the login service picks
            // when it takes the first one.
            return new CharacterRoster { Limit = limit, Characters = rows.Select(ParseCharacter).OrderBy(c => c.CreatedAt).ThenBy(c => c.Id).ToArray() };
        }
        public async Task<CharacterSummary> CreateCharacterAsync(string account, string displayName, CharacterAppearance appearance, Guid legacyId, CancellationToken ct)
        {
            // A legacy id is reused and marks the row legacyDefault; otherwise a fresh GUID is
            // generated. Appearance is stored as compact JSON text with version 1.
            var body = new JObject { ["id"]=legacyId==Guid.Empty?Guid.NewGuid():legacyId,["accountName"]=account,["displayName"]=displayName,["appearanceJson"]=JObject.FromObject(appearance).ToString(Formatting.None),["appearanceVersion"]=1,["legacyDefault"]=legacyId!=Guid.Empty};
            using var response = await http.SendAsync(HttpMethod.Post, http.WorldPath + "playerCharacters", body, ct, 0, false).ConfigureAwait(false);
            // 400 or 409 becomes null, which the login service reports as character_limit.
            if ((int)response.StatusCode == 400 || (int)response.StatusCode == 409) return null;
            return ParseCharacter(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
        }
        public async Task<CharacterSummary> RenameAccountNamedCharacterAsync(string account, string id, string displayName, CancellationToken ct)
        {
            if (!Guid.TryParse(id, out var characterId)) return null;
            using var response = await http.SendAsync(new HttpMethod("PATCH"), http.WorldPath + "playerCharacters(" + characterId.ToString("D") + ")",
                new JObject { ["displayName"]=displayName }, ct, 0, true, false, true).ConfigureAwait(false);
            // 400, 409 and 404 all become null, which makes the login fail with
            // character_rename_failed.
            if ((int)response.StatusCode == 400 || (int)response.StatusCode == 409 || (int)response.StatusCode == 404) return null;
            return ParseCharacter(await BusinessCentralHttp.ReadResponseAsync(response).ConfigureAwait(false));
        }
        private static CharacterSummary ParseCharacter(JObject row)
        {
            // A missing or empty id throws, and since ListCharactersAsync parses every row, one
            // bad row refuses the whole login.
            if (!Guid.TryParse(row.Value<string>("id"), out var id) || id == Guid.Empty) throw new InvalidDataException("Business Central character ID is invalid; login refused.");
            // Defaults: a missing createdAt is DateTime's default, a missing version is 1 and a
            // missing appearance is read from an empty object.
            var summary = new CharacterSummary { Id=id.ToString(), DisplayName=row.Value<string>("displayName") ?? "", CreatedAt=row.Value<DateTime?>("createdAt") ?? default, LegacyDefault=row.Value<bool?>("legacyDefault") == true, AppearanceVersion=row.Value<int?>("appearanceVersion") ?? 1, Appearance=JsonConvert.DeserializeObject<CharacterAppearance>(row.Value<string>("appearanceJson") ?? "{}") ?? new CharacterAppearance() };
            if (summary.AppearanceVersion != 1 || !CharacterAppearanceCatalog.IsValid(summary.Appearance)) throw new InvalidDataException("Business Central character appearance requires an unsupported asset/version.");
            return summary;
        }
    }
}
