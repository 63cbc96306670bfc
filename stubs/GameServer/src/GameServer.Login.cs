// Stand-in for the game server: the connect and login job. The HELLO, the sealed login request and
// result are RuntimeSupport's LoginProtocol (server half); accounts, devices, passwords and the
// character roster are 002's AccountLoginService over InMemoryAccountStore or, with --bc, the
// Business Central stores.
using System.Security.Cryptography;
using forever.Goap.Authority;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;

namespace forever.Stubs.GameServer;

public sealed partial class GameServer
{
    private const int PasswordMinimum = 8, PasswordMaximum = 128;
    private IdentityKey serverKey = null!;
    private IPlayerAccountStore accounts = null!;
    private AccountLoginService login = null!;
    private PermissionAuthority permissions = null!;
    private BusinessCentralOptions? businessCentral;

    private void StartAuthorities()
    {
        serverKey = IdentityKey.LoadOrCreate(options.KeyPath);
        businessCentral = options.BusinessCentral == null ? null : BusinessCentralOptions.Load(options.BusinessCentral);
        accounts = businessCentral == null ? new InMemoryAccountStore() : new BusinessCentralAccountStore(businessCentral);
        login = new AccountLoginService(accounts, HashPassword, VerifyPassword, ValidatePassword);
        permissions = businessCentral == null
            ? PermissionAuthority.Local(options.Admins, log, log)
            : PermissionAuthority.BusinessCentral(new BusinessCentralPermissionStore(businessCentral), options.Admins, log, log);
        Route(PacketType.Login, OnLogin);
        log($"[GameServer] server key {serverKey.KeyId}; accounts {(businessCentral == null ? "in memory" : "in Business Central")}");
    }

    private void StopAuthorities()
    {
        permissions.Dispose();
        (accounts as IDisposable)?.Dispose();
    }

    /// <summary>The HELLO: the session uri (the UDP port and the session id), the server key and this connection's challenge.</summary>
    private void Hello(Session session)
    {
        session.Challenge = LoginProtocol.NewChallenge();
        string hello = LoginProtocol.FormatServerHello($"tcp://127.0.0.1:{UdpPort}/{session.Id}", serverKey.PublicKey, session.Challenge);
        session.Send(PacketType.ServerHello, Proto.Serialize(hello));
    }

    /// <summary>Login 37: the sealed request goes through the login service; the result is sealed for the device that sent it.</summary>
    private void OnLogin(Session session, NetworkPacket packet)
    {
        LoginRequest request;
        byte[] device;
        int netcode;
        try
        {
            request = LoginProtocol.DecodeRequest(serverKey, session.Challenge, packet.PacketData, out netcode, out device);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            log($"[GameServer] session {session.Id}: unreadable login ({e.Message})");
            return;
        }
        if (netcode != NetcodeInfo.Version)
        {
            log($"[GameServer] session {session.Id}: netcode {netcode}, server {NetcodeInfo.Version}");
            session.Send(PacketType.VersionMismatch, NetcodeInfo.FormatMismatch(NetcodeInfo.Version, netcode));
            return;
        }
        var outcome = login.LoginAsync(new AccountLoginAttempt
        {
            Name = request.Name, Password = request.Password, Remember = request.Remember,
            CharacterAction = request.CharacterAction, CharacterId = request.CharacterId, DisplayName = request.DisplayName,
            Appearance = request.Appearance, SelectionToken = request.SelectionToken, SessionContext = session.Id.ToString(),
            DevicePublicKey = Convert.ToBase64String(device), DeviceKeyId = IdentityKey.KeyIdOf(device)
        }, stopping.Token).GetAwaiter().GetResult();
        var result = new LoginResult
        {
            Ok = outcome.Ok, Reason = outcome.Reason, Name = outcome.Name, Registered = outcome.Registered,
            CharacterId = outcome.CharacterId, DisplayName = outcome.DisplayName, SelectionRequired = outcome.SelectionRequired,
            SelectionToken = outcome.SelectionToken, CharacterLimit = outcome.CharacterLimit, Characters = outcome.Characters,
            AppearanceOptions = CharacterAppearanceCatalog.Options(CharacterAppearanceCatalog.DefaultBody)
        };
        log($"[GameServer] session {session.Id}: login '{request.Name}' action '{request.CharacterAction}' -> " +
            (outcome.Ok ? outcome.SelectionRequired ? "roster" : "character " + outcome.DisplayName : "refused " + outcome.Reason));
        session.Send(PacketType.LoginResult, LoginProtocol.EncodeResult(serverKey, device, session.Challenge, result));
        if (outcome.Ok && !outcome.SelectionRequired && Guid.TryParse(outcome.CharacterId, out var character))
        {
            session.DeviceKey = device;
            session.Account = outcome.Name;
            session.Character = character;
            session.DisplayName = outcome.DisplayName;
            session.Appearance = Newtonsoft.Json.JsonConvert.SerializeObject(outcome.Appearance);
            EnterWorld(session);
        }
    }

    private static string HashPassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return "pbkdf2$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
    }

    private static bool VerifyPassword(string password, string stored)
    {
        string[] parts = stored.Split('$');
        if (parts.Length != 3 || parts[0] != "pbkdf2") return false;
        byte[] salt = Convert.FromBase64String(parts[1]), expected = Convert.FromBase64String(parts[2]);
        return CryptographicOperations.FixedTimeEquals(expected, Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    /// <summary>The length the login screen states (ClientLogin.Describe): 8 to 128 characters.</summary>
    private static string? ValidatePassword(string password)
        => password.Length < PasswordMinimum ? "password_too_short" : password.Length > PasswordMaximum ? "password_too_long" : null;
}
