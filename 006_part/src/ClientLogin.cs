using System;
using System.Security.Cryptography;
using UnityEngine;
using forever.RuntimeSupport;
using forever.UnityLogger;

/// <summary>
/// Client login and registration over the reliable channel. Handshake: on connect
/// (and reconnect) the server sends its HELLO. This class pins that key in
/// known_servers, encrypts credentials for that server, sends them,
/// and reads back the server-authenticated outcome. A key change against known_servers
/// aborts before any secret reaches the new key.
/// Threading: NETWORK thread -> OnHello; MAIN thread -> Begin.
/// </summary>
public static class ClientLogin
{
    public const string ServerKeyChanged = "server_key_changed";
    public const string NoLoginSupport = "no_login_support";
    public const string NotConnected = "not_connected";

    static readonly object gate = new object();
    static IdentityKey identity;          // ONE persistent identity for this device, user-wide
    static byte[] serverKey, challenge;   // set by OnHello, per connection
    static bool helloReceived;
    static LoginRequest pending;
    static LoginResult result;            // decrypted outcome, for MAIN
    static byte[] trustedServerKey;       // server key for which the intent was actually encrypted
    static string trustedHost;            // where that key was (being) remembered
    static int trustedPort;
    static long connectionGeneration;
    static string sentAccount, sentCharacterId, sentCharacterAction;
    static bool buildingIdentityAmbiguous;
    static BuildingRequestIdentity authenticatedBuildingIdentity;
    static bool sent;

    public static bool InProgress
    {
        get { lock (gate) { return pending != null || sent; } }
    }

    /// <summary>The device identity. Generated once, same key for every account on this device (like a client key).</summary>
    public static IdentityKey Identity
    {
        // The identity is loaded or created lazily, once per process, under the gate so two
        // threads cannot create it twice.
        get { lock (gate) { return identity ?? (identity = IdentityKey.LoadOrCreate(RuntimePaths.ClientIdentityPath())); } }
    }

    // ---- NETWORK thread -----------------------------------------------------

    public static void OnHello(string hello)
    {
        LoginRequest deferred;
        lock (gate)
        {
            // Each HELLO opens a new generation. An identity fetched earlier with the old
            // generation no longer matches it.
            connectionGeneration++;
            authenticatedBuildingIdentity = null;   // any earlier session proof is void now (Send
            trustedServerKey = null;                // only raises it after this HELLO was pinned)
            helloReceived = true;
            // Reset so a result arriving for the previous connection's attempt is dropped in
            // OnResult.
            sent = false;   // even after a lost, never-answered attempt
            string version;
            // An unparseable HELLO leaves no key, and Send then finishes with NoLoginSupport.
            if (!LoginProtocol.TryParseServerHello(hello, out version, out serverKey, out challenge))
            { serverKey = null; challenge = null; }
            deferred = pending;
            pending = null;
        }
        // Sent outside the gate, because Send does file access and encryption and takes the gate
        // only briefly itself.
        if (deferred != null) Send(deferred);  // a login made before the HELLO arrived
    }

    public static void OnConnecting()
    {
        lock (gate)
        {
            connectionGeneration++;
            authenticatedBuildingIdentity = null;
            buildingIdentityAmbiguous = false;
            trustedServerKey = null;
            helloReceived = false;
            sent = false;
            challenge = null; serverKey = null;
        }
    }

    public static void OnDisconnected()
    {
        lock (gate)
        {
            connectionGeneration++;
            authenticatedBuildingIdentity = null; trustedServerKey = null;
            helloReceived = false; challenge = null; serverKey = null;
            // An outstanding attempt gets a NotConnected result, so MAIN stops waiting for an
            // answer.
            if (pending != null || sent) result = new LoginResult { Reason = NotConnected };
            pending = null;
            sent = false;
        }
    }

    // ---- MAIN thread --------------------------------------------------------

    /// <summary>
    /// chooseCharacter: at an already-existing account the server then answers with
    /// the roster instead of logging in directly.
    /// </summary>
    public static void Begin(string name, string password, bool remember, bool chooseCharacter = false)
    {
        var request = new LoginRequest
        {
            Name = (name ?? "").Trim(),
            Password = password ?? "",
            Remember = remember,
            CharacterAction = chooseCharacter ? "list" : "",
            ClientVersion = ClientVersionInfo.ClientVersion
        };
        lock (gate)
        {
            // An overlapping request means a later result cannot be tied to one request. The flag
            // blocks building identities until OnConnecting clears it.
            if (sent || pending != null) buildingIdentityAmbiguous = true;
            connectionGeneration++;
            authenticatedBuildingIdentity = null;
            trustedServerKey = null;
            result = null;
            // Only the latest request is held; an earlier pending one is replaced.
            if (!helloReceived)   // not connected yet: holds until the HELLO arrives (same for retries)
            {
                pending = request;
                return;
            }
        }
        Send(request);
    }

    /// <summary>Select/create/delete one character after the server offered a roster.</summary>
    public static void CharacterRequest(string account, string token, string action,
        string characterId = "", string displayName = "",
        CharacterAppearance appearance = null)
    {
        lock (gate)
        {
            if (sent || pending != null) buildingIdentityAmbiguous = true;
            connectionGeneration++; authenticatedBuildingIdentity = null; trustedServerKey = null;
            result = null;
        }
        Send(new LoginRequest
        {
            Name = account, SelectionToken = token, CharacterAction = action,
            CharacterId = characterId, DisplayName = displayName,
            Appearance = appearance ?? new CharacterAppearance(),
            ClientVersion = ClientVersionInfo.ClientVersion
        });
    }

    public static LoginResult TakeResult()
    {
        lock (gate)
        {
            var taken = result;
            result = null;
            // Taking any result voids the previous identity, even a failed one.
            if (taken != null)
                authenticatedBuildingIdentity = null;
            Guid requestedCharacter;
            // An identity is only built for a direct login to a real character. It also needs
            // trustedServerKey to be the same array as the current serverKey, so both come from
            // the same pinned HELLO.
            if (taken != null && taken.Ok && !taken.SelectionRequired && !buildingIdentityAmbiguous
                && trustedServerKey != null && trustedServerKey == serverKey
                && Guid.TryParse(taken.CharacterId, out requestedCharacter)
                && requestedCharacter != Guid.Empty)
            {
                try
                {
                    authenticatedBuildingIdentity = new BuildingRequestIdentity(
                        trustedHost, trustedPort, trustedServerKey, taken.Name, requestedCharacter);
                }
                catch (ArgumentException) { authenticatedBuildingIdentity = null; }
                catch (CryptographicException) { authenticatedBuildingIdentity = null; }
            }
            return taken;
        }
    }

    public static bool TryGetBuildingIdentity(out BuildingRequestIdentity value, out long generation)
    {
        lock (gate)
        {
            value = authenticatedBuildingIdentity;
            generation = connectionGeneration;
            return value != null;
        }
    }

    /// <summary>
    /// Callers compare this with the generation from TryGetBuildingIdentity to detect that their
    /// identity went stale.
    /// </summary>
    public static long BuildingSessionGeneration { get { lock (gate) return connectionGeneration; } }

    static void Send(LoginRequest request)
    {
        byte[] key, chal;
        lock (gate)
        {
            key = serverKey; chal = challenge;
        }
        // Without a parsed server key no credentials are encrypted or sent.
        if (key == null) { Finish(new LoginResult { Reason = NoLoginSupport }); return; }

        // Check the remembered key BEFORE the secret leaves: a key mismatch aborts login.
        string host = NetworkingDefaults.ServerHostname;
        int port = NetworkingDefaults.ServerPort;
        // The key is compared with known_servers before encryption, so a changed key stops the
        // attempt before the password is used.
        var trust = new KnownServers(KnownServers.DefaultPath()).Check(
            host, port, Convert.ToBase64String(key), true);
        if (trust == ServerTrust.Changed)
        {
            UnityLogger.Error($"[ClientLogin] server key of {host}:{port} differs from the remembered one; login refused (known_servers).");
            Finish(new LoginResult { Reason = ServerKeyChanged });
            return;
        }
        if (trust == ServerTrust.Added)
            UnityLogger.Info($"[ClientLogin] first connection to {host}:{port}; server key {IdentityKey.KeyIdOf(key)} remembered.");

        var content = LoginProtocol.EncodeRequest(ClientVersionInfo.NetcodeVersion, Identity, key, chal, request);
        request.Password = ""; // clear the shared object as well, not only the encryption input
        lock (gate)
        {
            // Another HELLO may have arrived since the snapshot above: only the key
            // that was actually pinned above may be addressed below.
            if (serverKey != key || challenge != chal) return;
            trustedServerKey = key;       // only the key this encryption above was addressed to
            trustedHost = host;
            trustedPort = port;
            sentAccount = request.Name; sentCharacterId = request.CharacterId;
            sentCharacterAction = request.CharacterAction;
            sent = true;
        }
        UnityLogger.Info("[ClientLogin] login '" + request.Name + "' (device " + Identity.KeyId + ").");
        GameClient.NetworkClient.Send(new forever.Networking.NetworkPacket.NetworkPacket
        { PacketType = 37, PacketData = content });
    }

    public static void OnResult(byte[] payload)
    {
        byte[] key, chal; string account, character, action; long generation;
        lock (gate)
        {
            // Results arriving with no outstanding send are dropped.
            if (!sent) return;
            key = serverKey; chal = challenge;
            account = sentAccount; character = sentCharacterId;
            action = sentCharacterAction; generation = connectionGeneration;
        }
        // Decoded outside the gate with the key and challenge snapshot; the lock below checks they
        // are still current.
        var decoded = key == null ? null : LoginProtocol.DecodeResult(Identity, key, chal, payload);
        // && binds tighter than ||: an account mismatch always rejects. The character id is
        // checked only for a "select" that did not return a roster, and an unparseable id also
        // rejects.
        if (decoded != null && decoded.Ok)
        {
            // Every result must be AUTHENTICATED for exactly what was requested — a
            // login for another account or another character is rejected like broken
            // crypto, independent of the surrounding cancellation checks.
            if (!string.Equals(account, decoded.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "select", StringComparison.OrdinalIgnoreCase)
                && !decoded.SelectionRequired
                && (!Guid.TryParse(character, out Guid requested)
                    || !Guid.TryParse(decoded.CharacterId, out Guid selected)
                    || selected != requested))
                decoded = null;
        }
        lock (gate)
        {
            // Reference comparison: any new HELLO or reconnect replaces these arrays, so a stale
            // answer is discarded.
            if (!sent || generation != connectionGeneration || key != serverKey
                || chal != challenge) return;  // reconnect meanwhile: ignore, MAIN retries
            sent = false;
            pending = null;
            // Undecodable or mismatched results surface as "malformed".
            result = decoded ?? new LoginResult { Reason = "malformed" };
        }
    }

    static void Finish(LoginResult outcome)
    {
        lock (gate)
        {
            sent = false;
            pending = null;
            result = outcome;
        }
    }

    // ---- Texts --------------------------------------------------------------

    public static string Describe(string reason)
    {
        int seconds;
        // Drain reasons carry a countdown and are matched before the fixed table.
        if (ServerDrain.TryParseLoginReason(reason, out seconds))
            return seconds > 0
                ? $"Der Server wird in {seconds} Sekunden gestoppt – keine neuen Anmeldungen. Bitte nach dem Neustart erneut verbinden."
                : "Der Server wird gerade gestoppt – keine neuen Anmeldungen. Bitte nach dem Neustart erneut verbinden.";
        switch (reason)
        {
            case "invalid_name": return "Ungültiger Name (3–24 Zeichen: Buchstaben, Ziffern, _ oder -).";
            case "password_required": return "Bitte Passwort eingeben.";
            case "wrong_password": return "Falsches Passwort.";
            case "blocked": return "Dieses Konto ist gesperrt.";
            case "registration_closed": return "Neue Konten sind derzeit nicht möglich.";
            case "already_online": return "Dieses Konto ist bereits angemeldet.";
            case "too_many_attempts": return "Zu viele Versuche. Bitte neu verbinden.";
            case "unavailable": return "Anmeldung derzeit nicht möglich (Server). Bitte später erneut versuchen.";
            case "password_too_short": return $"Passwort zu kurz (mindestens {8} Zeichen).";
            case "password_too_long": return $"Passwort zu lang (höchstens {128} Zeichen).";
            case "character_limit": return "Charakterlimit erreicht. Bestehende Charaktere bleiben verfügbar.";
            case "character_not_owned": return "Dieser Charakter gehört nicht zu diesem Konto.";
            case "invalid_character_name": return "Charaktername: 3–30 Zeichen, Buchstaben, Ziffern, Leerzeichen, _ oder -.";
            case "invalid_appearance": return "Diese Aussehensoption ist nicht verfügbar.";
            case "selection_expired": return "Charakterauswahl abgelaufen. Bitte erneut anmelden.";
            case "legacy_character_unavailable": return "Bestehender Charakter konnte nicht sicher übernommen werden. Bitte Administrator kontaktieren.";
            case ServerKeyChanged: return "Der Server-Schlüssel hat sich geändert – Anmeldung abgebrochen (möglicher Angriff). Siehe known_servers.";
            case NoLoginSupport: return "Der Server unterstützt keine Anmeldung (veraltet?).";
            case NotConnected: return "Verbindung zum Server verloren.";
            // Unknown reasons are shown raw so they remain diagnosable.
            default: return "Anmeldung fehlgeschlagen (" + reason + ").";
        }
    }
}
