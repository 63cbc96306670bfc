// Stand-in for the game server: the world a player enters. The planet is 005's PlanetTerrain with
// its hydrology and WorldClock; movement is 004's KinematicCharacterSolver over the
// ProceduralMovementWorld and the finished parts' solids (the code the client predicts with),
// stepped once per received input by the tick the client predicts with;
// permissions come from 002's PermissionAuthority. Remote players, joins, leaves and the player's
// own authoritative state reach each client as 009 StateSync batches.
using System.Text;
using forever.Goap.Protocol;
using forever.LiveState;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;

namespace forever.Stubs.GameServer;

/// <summary>A player in the world: its movement state and the last input tick it stepped.</summary>
public sealed class Player
{
    public MovementState State;
    public SQuaternion Rotation = new() { W = 1 };
    public int WorkAction;
    /// <summary>The solver of a movement preview (/movement preview) until it is reset; null for the world's.</summary>
    public KinematicCharacterSolver? Movement;
    /// <summary>The ticks of the live-state stream this player's client has been sent.</summary>
    public long Generation, Revision;
    public readonly HashSet<Guid> Visible = new();
}

public sealed partial class GameServer
{
    private const double WorldTimeSeconds = 10.0;
    private WorldParameters parameters = null!;
    private TerrainDetailsDocument details = null!;
    private PlanetTerrain terrain = null!;
    private VegetationScatter vegetation = null!;
    private WorldClock clock = null!;
    private KinematicCharacterSolver solver = null!;
    private StructureMovementWorld movementWorld = null!;
    private string settingsJson = "";
    private Vec3d spawnDirection;
    private double sinceWorldTime;
    private long generation;
    /// <summary>Chat commands of the further jobs ("/give" ...): the session and the words after the speaker.</summary>
    private readonly Dictionary<string, Action<Session, string[]>> chatCommands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What the further jobs add to a player's live-state batch (the session, the batch being built).</summary>
    private readonly List<Action<Session, StateSyncBatch>> liveState = new();

    private void StartWorld()
    {
        // A movement document saved with /movement is the one from the next start on.
        settingsJson = File.ReadAllText(File.Exists(SavedMovementPath) ? SavedMovementPath : Path.Combine(AppContext.BaseDirectory, "PlayerSettings.json"));
        parameters = new WorldParameters { Seed = options.Seed, Radius = options.Radius };
        string json = TerrainDetailsDocument.LegacyJson;
        details = TerrainDetailsDocument.Parse(json, TerrainDetailsDocument.ContentHash(json));
        parameters.TerrainDetails = details;
        var started = DateTime.UtcNow;
        terrain = new PlanetTerrain(parameters);
        string cache = Path.Combine(Path.GetTempPath(), "forever-game-server", "hydrology");
        var hydrology = HydrologyMap.LoadOrBuild(terrain, cache, log: line => log("[Hydrology] " + line));
        terrain.AttachHydrology(hydrology, StandingWater.LoadOrBuild(terrain, hydrology, cache, line => log("[Hydrology] " + line)));
        vegetation = new VegetationScatter(terrain, details.Catalog);
        clock = new WorldClock { ElapsedHours = options.Hours };
        solver = new KinematicCharacterSolver(MovementSettingsCodec.Parse(settingsJson), movementWorld = new StructureMovementWorld(new ProceduralMovementWorld(vegetation)));
        // Players arrive on land near longitude 0, where the first settlement is founded.
        spawnDirection = terrain.FindLandDirection(new Vec3d(0, 0, 1));
        generation = DateTime.UtcNow.Ticks;
        log($"[GameServer] planet seed {parameters.Seed} radius {parameters.Radius} ready in {(DateTime.UtcNow - started).TotalSeconds:F1} s");
        Route(PacketType.SpawnPlayer, OnSpawnRequest);
        Route(PacketType.InputPayload, OnInput);
        Route(PacketType.Chat, OnChat);
        Route(PacketType.Logout, OnLogout);
        Route(PacketType.StateResyncRequest, (session, _) => SendLiveState(session, true));
        Route(PacketType.MtuReport, (session, packet) => log($"[GameServer] session {session.Id}: path MTU {PathMtu.Read(packet.PacketData)}"));
        StartCommands();
    }

    /// <summary>After the character is chosen: the world's parameters and time, the movement document and the player's rights.</summary>
    private void EnterWorld(Session session)
    {
        session.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.WorldParameters, PacketData = parameters.ToBytes(),
            TerrainDetailsJson = details.Json, TerrainDetailsHash = details.Hash
        });
        session.Send(PacketType.WorldTime, clock.ToBytes());
        session.Send(PacketType.PlayerSettings, Encoding.UTF8.GetBytes(settingsJson));
        session.Send(PacketType.Permissions, Encoding.UTF8.GetBytes(permissions.Text(session.Account)));
    }

    /// <summary>SpawnPlayer 8 (the Loading scene's request): the player appears upright on land and the others see it arrive.</summary>
    private void OnSpawnRequest(Session session, NetworkPacket packet)
    {
        if (session.Character == Guid.Empty || session.InWorld) return;
        var direction = SpawnDirection();
        var position = terrain.SurfacePoint(direction) + direction * 1.0;
        var state = MovementState.At(position);
        // Upright, facing back the way SpawnDirection stepped off the settlement's centre.
        session.Player = new Player { State = state, Rotation = Facing(state, -MovementMath.AnyTangent(direction)) };
        session.InWorld = true;
        var entity = Entity(session, 1);
        session.Send(PacketType.SpawnPlayer, Proto.Serialize(new SpawnObjectData
        {
            AssetName = CharacterBodyAssets.KeyOrDefault(entity.bodyAsset), NetEntityData = entity,
            WorldEntityId = session.Character.ToString(), WorldEntityType = "player"
        }));
        SendLiveState(session, true);
        Broadcast(PacketType.Chat, Proto.Serialize(ServerReplyKeys.Format(ServerReplyKeys.PlayerJoined, ("name", session.DisplayName))), session);
        log($"[GameServer] session {session.Id}: {session.DisplayName} spawned at ({position.X:F1}, {position.Y:F1}, {position.Z:F1})");
    }

    /// <summary>InputPayload 5: one tick of movement; an empty payload is a keep-alive, a tick at or before the last one is stale.</summary>
    private void OnInput(Session session, NetworkPacket packet)
    {
        if (packet.PacketData == null || packet.PacketData.Length == 0 || session.Player is not { } player) return;
        var input = Proto.Deserialize<SInputPayload>(packet.PacketData);
        if (input.Tick <= player.State.LastTick) return;
        var rotation = input.cameraRotation ?? new SQuaternion { W = 1 };
        var step = new MovementInput
        {
            Tick = input.Tick, Forward = input.moveAxisForward, Right = input.moveAxisRight,
            CameraForward = MovementMath.CameraForward(rotation.X, rotation.Y, rotation.Z, rotation.W),
            Jump = input.jumpDown, CrouchPressed = input.crouchDown, CrouchReleased = input.crouchUp,
            Prone = input.proneDown, Roll = input.rollDown
        };
        (player.Movement ?? solver).Step(ref player.State, in step, MovementPrediction.TickSeconds);
        player.State.LastTick = input.Tick;
        player.Rotation = Facing(player.State, step.CameraForward);
        SendLiveState(session, false);
    }

    /// <summary>Chat 1: a line ("speaker: text", as the client writes it) is shown to everyone in the world; a command is answered.</summary>
    private void OnChat(Session session, NetworkPacket packet)
    {
        string line = Proto.Deserialize<string>(packet.PacketData) ?? "";
        if (!session.InWorld || line.Trim().Length == 0) return;
        // The client writes "account: text"; a registered command is answered, not shown.
        string speaker = session.Account + ": ";
        string[] words = (line.StartsWith(speaker, StringComparison.OrdinalIgnoreCase) ? line[speaker.Length..] : line)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && chatCommands.TryGetValue(words[0], out var command))
        {
            log($"[GameServer] session {session.Id}: command {string.Join(' ', words)}");
            command(session, words);
            return;
        }
        // A command that no route takes is answered to its sender alone.
        if (words.Length > 0 && words[0].StartsWith('/'))
        {
            log($"[GameServer] session {session.Id}: unknown command {words[0]}");
            Reply(session, ServerReplyKeys.CommandUnknown);
            return;
        }
        log($"[GameServer] chat {line}");
        Broadcast(PacketType.Chat, Proto.Serialize(line));
    }

    /// <summary>Logout 49: the session ends; closing the socket is the client's confirmation.</summary>
    private void OnLogout(Session session, NetworkPacket packet)
    {
        Leave(session, "logout");
        session.Close();
    }

    private void Leave(Session session, string why)
    {
        if (!session.InWorld) return;
        session.InWorld = false;
        var at = session.Player!.State.Position;
        log($"[GameServer] session {session.Id}: {session.DisplayName} left ({why}) at ({at.X:F1}, {at.Y:F1}, {at.Z:F1})");
        foreach (var other in sessions.Values.Where(o => o.InWorld && o.Player!.Visible.Contains(session.Character)))
            SendLiveState(other, false);
        Broadcast(PacketType.Chat, Proto.Serialize(ServerReplyKeys.Format(
            why == "logout" ? ServerReplyKeys.PlayerLeft : ServerReplyKeys.PlayerLeftConnectionLost, ("name", session.DisplayName))));
    }

    private void Tick(double seconds)
    {
        clock.Advance(seconds);
        sinceWorldTime += seconds;
        if (sinceWorldTime >= WorldTimeSeconds)
        {
            sinceWorldTime = 0;
            Broadcast(PacketType.WorldTime, clock.ToBytes());
        }
        foreach (var session in sessions.Values.Where(s => s.InWorld)) SendLiveState(session, false);
        TickSettlements();
    }

    /// <summary>
    /// One StateSync 69 batch for a player: its own authoritative state (StatePayload 6) and the
    /// other players it should see (NetEntities 10) or no longer sees (DeSpawnPlayer 13). A
    /// snapshot opens a new generation with everything visible; a delta continues the revision.
    /// </summary>
    private void SendLiveState(Session session, bool snapshot)
    {
        if (session.Player is not { } player) return;
        var batch = new StateSyncBatch { Snapshot = snapshot };
        if (snapshot)
        {
            player.Generation = ++generation;
            player.Revision = 0;
            player.Visible.Clear();
        }
        batch.Generation = player.Generation;
        batch.Revision = ++player.Revision;
        batch.Operations.Add(new StateSyncOperation { PacketType = (int)PacketType.StatePayload, Payload = StatePayload(player) });
        var seen = new NetEntityDataSet();
        foreach (var other in sessions.Values)
        {
            if (other == session || other.Player == null) continue;
            bool visible = other.InWorld && InterestPolicy.Relevant(player.State.Position, other.Player.State.Position,
                InterestCategory.Player, player.Visible.Contains(other.Character));
            if (visible)
            {
                player.Visible.Add(other.Character);
                seen.Entities.Add(Entity(other, 1));
            }
            else if (player.Visible.Remove(other.Character))
                batch.Operations.Add(new StateSyncOperation { Entity = other.Character, PacketType = (int)PacketType.DeSpawnPlayer,
                    DespawnType = -1, Payload = Proto.Serialize(other.Character) });
        }
        foreach (var entity in seen.Entities)
            batch.Operations.Add(new StateSyncOperation { Entity = Guid.Parse(entity.worldEntityId), PacketType = (int)PacketType.NetEntities,
                DespawnType = (int)PacketType.DeSpawnPlayer, Payload = Proto.Serialize(new NetEntityDataSet { Entities = { entity } }) });
        AddSettlementState(session, player, batch, snapshot);
        foreach (var add in liveState) add(session, batch);
        session.Send(PacketType.StateSync, batch.Encode());
    }

    private static byte[] StatePayload(Player player) => Proto.Serialize(new SStatePayload
    {
        Tick = (int)player.State.LastTick, Position = Vector(player.State.Position), Rotation = player.Rotation,
        Velocity = Vector(player.State.Velocity), Flying = player.State.Posture == CharacterPosture.Jump,
        Posture = (int)player.State.Posture, rollRemaining = player.State.RollRemaining, rollCooldown = player.State.RollCooldown,
        workAction = player.WorkAction, movementState = MovementStateCodec.Encode(player.State)
    });

    /// <summary>A player as others see it (type 1): position, facing, body and appearance.</summary>
    private static NetEntityData Entity(Session session, int type)
    {
        var state = session.Player!.State;
        var body = Newtonsoft.Json.JsonConvert.DeserializeObject<CharacterAppearance>(session.Appearance)?.Body;
        return new NetEntityData
        {
            Type = type, Tick = (int)state.LastTick, worldEntityId = session.Character.ToString(), worldEntityType = "player",
            positionX = (float)state.Position.X, positionY = (float)state.Position.Y, positionZ = (float)state.Position.Z,
            rotationX = session.Player.Rotation.X, rotationY = session.Player.Rotation.Y, rotationZ = session.Player.Rotation.Z,
            rotationW = session.Player.Rotation.W, scaleX = 1, scaleY = 1, scaleZ = 1,
            velocityX = (float)state.Velocity.X, velocityY = (float)state.Velocity.Y, velocityZ = (float)state.Velocity.Z,
            bodyAsset = CharacterBodyAssets.KeyOrDefault(body), appearanceJson = session.Appearance, displayName = session.DisplayName
        };
    }

    private static SVector3 Vector(Vec3d v) => new() { X = (float)v.X, Y = (float)v.Y, Z = (float)v.Z };

    /// <summary>The body faces where it moves (else where the camera looks), upright on the planet.</summary>
    private static SQuaternion Facing(MovementState state, Vec3d cameraForward)
    {
        var up = state.Position.Normalized();
        var forward = MovementMath.TangentDirection(state.Velocity, up);
        if (forward.LengthSquared < 1e-6) forward = MovementMath.TangentDirection(cameraForward, up);
        if (forward.LengthSquared < 1e-6) forward = MovementMath.AnyTangent(up);
        var right = Vec3d.Cross(up, forward);
        // The rotation matrix with columns right, up, forward, as a quaternion.
        double m00 = right.X, m01 = up.X, m02 = forward.X, m10 = right.Y, m11 = up.Y, m12 = forward.Y, m20 = right.Z, m21 = up.Z, m22 = forward.Z;
        double trace = m00 + m11 + m22, x, y, z, w;
        if (trace > 0) { double s = Math.Sqrt(trace + 1) * 2; w = s / 4; x = (m21 - m12) / s; y = (m02 - m20) / s; z = (m10 - m01) / s; }
        else if (m00 > m11 && m00 > m22) { double s = Math.Sqrt(1 + m00 - m11 - m22) * 2; w = (m21 - m12) / s; x = s / 4; y = (m01 + m10) / s; z = (m02 + m20) / s; }
        else if (m11 > m22) { double s = Math.Sqrt(1 + m11 - m00 - m22) * 2; w = (m02 - m20) / s; x = (m01 + m10) / s; y = s / 4; z = (m12 + m21) / s; }
        else { double s = Math.Sqrt(1 + m22 - m00 - m11) * 2; w = (m10 - m01) / s; x = (m02 + m20) / s; y = (m12 + m21) / s; z = s / 4; }
        return new SQuaternion { X = (float)x, Y = (float)y, Z = (float)z, W = (float)w };
    }
}
