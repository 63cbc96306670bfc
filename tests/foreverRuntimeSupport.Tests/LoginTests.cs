/*
 * Tests the login handshake and the trust helpers around it. IdentityKey keeps a key pair per
 * file, and the server hello carries a URI, public key and fresh challenge. The client seals a
 * LoginRequest to that key and challenge and the server opens it; the sealed LoginResult then
 * opens only for the matching device, server key and challenge. KnownServers pins the first key
 * seen per host and port, and the last test covers drain login reasons and the unique id appended
 * to give commands.
 */
using System.Security.Cryptography;
using forever.RuntimeSupport;

public class LoginTests
{
    /// <summary>
    /// Each call makes a new random directory, so tests never share key files.
    /// </summary>
    static string TempFile(string name) => Path.Combine(Path.GetTempPath(), "forever-tests-" + Guid.NewGuid().ToString("N"), name);

    [Fact]
    public void RequestOpensOnlyForItsServerAndChallengeAndTheResultComesBack()
    {
        var device = IdentityKey.LoadOrCreate(TempFile("device.key"));
        string serverPath = TempFile("server.key");
        var server = IdentityKey.LoadOrCreate(serverPath);
        // Loading an existing key file gives back the same key instead of making a new one.
        Assert.Equal(server.PublicKey, IdentityKey.LoadOrCreate(serverPath).PublicKey);
        Assert.Equal(32, device.PublicKey.Length);

        byte[] challenge = LoginProtocol.NewChallenge();
        Assert.True(LoginProtocol.TryParseServerHello(LoginProtocol.FormatServerHello("tcp://127.0.0.1:27017/5", server.PublicKey, challenge),
            out string uri, out byte[] key, out byte[] parsedChallenge));
        Assert.Equal("tcp://127.0.0.1:27017/5", uri);
        Assert.Equal(server.PublicKey, key);
        Assert.Equal(challenge, parsedChallenge);

        var request = new LoginRequest { Name = "alice", Password = "secret-password", CharacterAction = "list", ClientVersion = ClientVersionInfo.ClientVersion };
        byte[] sealedRequest = LoginProtocol.EncodeRequest(ClientVersionInfo.NetcodeVersion, device, key, parsedChallenge, request);
        // The password must not appear as plain text anywhere in the sealed bytes.
        Assert.DoesNotContain("secret-password", System.Text.Encoding.UTF8.GetString(sealedRequest));

        // The server learns the netcode version and the device public key from the request itself;
        // the key id computed from that key matches the device's own.
        LoginRequest read = LoginProtocol.DecodeRequest(server, challenge, sealedRequest, out int netcode, out byte[] devicePublicKey);
        Assert.Equal(("alice", "secret-password", "list"), (read.Name, read.Password, read.CharacterAction));
        Assert.Equal(forever.Networking.NetworkPacket.NetcodeInfo.Version, netcode);
        Assert.Equal(device.KeyId, IdentityKey.KeyIdOf(devicePublicKey));
        // The same bytes on another connection (another challenge), or at another server, open nowhere.
        Assert.ThrowsAny<CryptographicException>(() => LoginProtocol.DecodeRequest(server, LoginProtocol.NewChallenge(), sealedRequest, out _, out _));
        var otherServer = IdentityKey.LoadOrCreate(TempFile("other.key"));
        Assert.ThrowsAny<CryptographicException>(() => LoginProtocol.DecodeRequest(otherServer, challenge, sealedRequest, out _, out _));

        var roster = new LoginResult
        {
            Ok = true, Name = "alice", SelectionRequired = true, SelectionToken = "t1", CharacterLimit = 3,
            Characters = new[] { new CharacterSummary { Id = Guid.NewGuid().ToString("D"), DisplayName = "Alia" } },
            AppearanceOptions = CharacterAppearanceCatalog.Options(CharacterAppearanceCatalog.DefaultBody)
        };
        byte[] sealedResult = LoginProtocol.EncodeResult(server, devicePublicKey, challenge, roster);
        LoginResult decoded = LoginProtocol.DecodeResult(device, key, parsedChallenge, sealedResult);
        Assert.NotNull(decoded);
        Assert.Equal((true, "alice", true, "t1", 3, "Alia"), (decoded.Ok, decoded.Name, decoded.SelectionRequired, decoded.SelectionToken,
            decoded.CharacterLimit, decoded.Characters.Single().DisplayName));
        Assert.Equal(CharacterAppearanceCatalog.Bodies, decoded.AppearanceOptions.Single().Values);
        // A wrong challenge or a wrong server key makes DecodeResult return null, whereas
        // DecodeRequest throws.
        Assert.Null(LoginProtocol.DecodeResult(device, key, LoginProtocol.NewChallenge(), sealedResult));
        Assert.Null(LoginProtocol.DecodeResult(device, otherServer.PublicKey, parsedChallenge, sealedResult));
    }

    [Fact]
    public void KnownServersPinTheFirstKeyOfAHost()
    {
        var known = new KnownServers(TempFile("known_servers"));
        // With the add flag false an unknown host stays Unknown; with it true the key is stored
        // and reported Added.
        Assert.Equal(ServerTrust.Unknown, known.Check("Game.Example", 27017, "key-a", false));
        Assert.Equal(ServerTrust.Added, known.Check("Game.Example", 27017, "key-a", true));
        // Host names compare without regard to case.
        Assert.Equal(ServerTrust.Matched, known.Check("game.example", 27017, "key-a", true));
        // A different key for a pinned host and port reports Changed and is not stored, since the
        // repeat check below still says Changed.
        Assert.Equal(ServerTrust.Changed, known.Check("game.example", 27017, "key-b", true));
        // Another port on the same host is a separate entry.
        Assert.Equal(ServerTrust.Added, known.Check("game.example", 27018, "key-b", true));
        Assert.Equal(ServerTrust.Changed, known.Check("game.example", 27017, "key-b", true));
    }

    [Fact]
    public void DrainReasonsAndGiveCommandsCarryTheirParts()
    {
        // LoginReason(30) parses back to 30 seconds, the bare server_draining gives 0, and other
        // reasons are not drain reasons.
        Assert.True(ServerDrain.TryParseLoginReason(ServerDrain.LoginReason(30), out int seconds));
        Assert.Equal(30, seconds);
        Assert.True(ServerDrain.TryParseLoginReason("server_draining", out seconds));
        Assert.Equal(0, seconds);
        Assert.False(ServerDrain.TryParseLoginReason("wrong_password", out _));

        // PrepareGive appends a space and a fresh GUID to a give command, so two calls on the same
        // text differ.
        string prepared = ChatRequestIdentity.PrepareGive("/give player:bob Wood 3", "alice");
        Assert.StartsWith("/give player:bob Wood 3 ", prepared);
        Assert.True(Guid.TryParse(prepared.Split(' ').Last(), out _));
        Assert.NotEqual(prepared, ChatRequestIdentity.PrepareGive("/give player:bob Wood 3", "alice"));
        // Text that already carries an id is returned unchanged, so a second pass keeps the same
        // id.
        Assert.Equal(prepared, ChatRequestIdentity.PrepareGive(prepared, "alice"));
        // With an empty speaker name, or for ordinary chat, the text comes back as it was.
        Assert.Equal("/give player:bob Wood 3", ChatRequestIdentity.PrepareGive("/give player:bob Wood 3", ""));
        Assert.Equal("hello there you all", ChatRequestIdentity.PrepareGive("hello there you all", "alice"));
        // As the chat sends it, after the speaker.
        Assert.StartsWith("alice: /give player:bob Wood 3 ", ChatRequestIdentity.PrepareGive("alice: /give player:bob Wood 3", "alice"));
    }
}
